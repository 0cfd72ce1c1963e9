/*
 * Converts workspace, map and node business models to their flat export models and back.
 * Conversion recurses through a map's child maps and root node, and through a node's sub-nodes.
 * Enums are stored as ints, ID collections as plain lists on export and as ObservableCollections
 * on import, and colors as lists of numeric channels. Import also rebuilds object links that the
 * export does not hold: parent pointers, content map references, left and right node lists, and
 * image bytes read from a temp folder by node identifier. Failures while copying formulas, copying
 * links or reading images are reported through the event aggregator instead of being thrown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Export;
using Business.Model;
using Common;
using Entity;
using Infrastucture;
using Infrastucture.EventNames;

namespace Business.BusinessModel.Extension
{
	/// <summary>
	/// The methods come in pairs per type, so ToExportEntity and ToModel copy the same fields in
	/// both directions; every single-item method maps null to null.
	/// </summary>
	public static class BusinessToExportExtension
	{
		#region WorkSpaceModel 转换

		/// <summary>
		/// Field-for-field copy; ToModel below is its exact inverse.
		/// </summary>
		public static MMWorkSpaceExportModel ToExportEntity(this WorkSpaceModel source)
		{
			if (source == null)
			{
				return null;
			}
			return new MMWorkSpaceExportModel()
			{
				identifier = source.identifier,
				lastOpenFileID = source.lastOpenFileID,
				name = source.name,
				rootFileIdentifier = source.rootFileIdentifier,
			};
		}

		public static WorkSpaceModel ToModel(this MMWorkSpaceExportModel source)
		{
			if (source == null)
			{
				return null;
			}
			return new WorkSpaceModel()
			{
				identifier = source.identifier,
				lastOpenFileID = source.lastOpenFileID,
				name = source.name,
				rootFileIdentifier = source.rootFileIdentifier,
			};
		}

		/// <summary>
		/// Keeps order and count; a null element becomes a null entry because ToExportEntity
		/// returns null for it.
		/// </summary>
		public static List<MMWorkSpaceExportModel> ToExportList(this List<WorkSpaceModel> sourcelist)
		{
			List<MMWorkSpaceExportModel> exportModels = new List<MMWorkSpaceExportModel>();
			foreach (var workSpaceModel in sourcelist)
			{
				var exportModel = workSpaceModel.ToExportEntity();
				exportModels.Add(exportModel);
			}
			return exportModels;
		}

		public static List<WorkSpaceModel> ToModelList(this List<MMWorkSpaceExportModel> exportModels)
		{
			List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();
			foreach (var exportModel in exportModels)
			{
				var workSpaceModel = exportModel.ToModel();
				workSpaceModels.Add(workSpaceModel);
			}
			return workSpaceModels;
		}

		#endregion

		#region MapModel 转换

		/// <summary>
		/// Child maps and the root node are converted recursively, so one call writes the whole map
		/// tree below this map. A null ChildsIdentifiers or ChildFileModels leaves the export field
		/// null rather than empty.
		/// </summary>
		public static MMMapExportModel ToExportEntity(this MapModel source)
		{
			if (source == null)
			{
				return null;
			}
			var exportEntity = new MMMapExportModel();
			exportEntity.identifier = source.Identifier;
			exportEntity.workSpaceIdentifier = source.WorkSpaceIdentifier;
			exportEntity.parentIdentifier = source.ParentIdentifier;
			if (source.ChildsIdentifiers != null)
			{
				exportEntity.childsIdentifiers = source.ChildsIdentifiers.ToList();
			}
			exportEntity.rootNodeIdentifier = source.RootNodeIdentifier;
			exportEntity.name = source.Name;
			exportEntity.skinIndex = source.SkinIndex;
			exportEntity.expanded = source.Expanded;
			// Enum values are saved as their integer codes and ToModel casts them back, so
			// changing the numbering of these enums changes how saved data reads.
			exportEntity.type = (int)source.FileType;
			exportEntity.layoutType = (int)source.LayoutType;
			exportEntity.lineType = (int)source.LineType;
			if (source.ChildFileModels != null)
			{
				exportEntity.childFileModels = new List<MMMapExportModel>();
				foreach (var childFileModel in source.ChildFileModels)
				{
					exportEntity.childFileModels.Add(childFileModel.ToExportEntity());
				}
			}
			if (source.RootNodeModel != null)
			{
				exportEntity.rootNodeModel = source.RootNodeModel.ToExportEntity();
			}
			return exportEntity;
		}

		/// <summary>
		/// Child maps are each converted, added and given this map as ParentFileModel before the
		/// root node is attached.
		/// </summary>
		public static MapModel ToModel(this MMMapExportModel source)
		{
			if (source == null)
			{
				return null;
			}
			var mapModel = new MapModel();
			mapModel.Identifier = source.identifier;
			mapModel.WorkSpaceIdentifier = source.workSpaceIdentifier;
			mapModel.ParentIdentifier = source.parentIdentifier;
			if (source.childsIdentifiers != null)
			{
				// The IDs are copied into a new ObservableCollection rather than shared with the
				// export list.
				mapModel.ChildsIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.childsIdentifiers);
			}
			mapModel.RootNodeIdentifier = source.rootNodeIdentifier;
			mapModel.Name = source.name;
			mapModel.SkinIndex = source.skinIndex;
			mapModel.Expanded = source.expanded;
			mapModel.FileType = (MMMapType)source.type;
			mapModel.LayoutType = (PageLayoutType)source.layoutType;
			mapModel.LineType = (MMLineType)source.lineType;
			if (source.childFileModels != null)
			{
				foreach (var childFileModel in source.childFileModels)
				{
					var childModel = childFileModel.ToModel();
					mapModel.ChildFileModels.Add(childModel);
					childModel.ParentFileModel = mapModel;
				}
			}
			if (source.rootNodeModel != null)
			{
				var rootNodeModel = source.rootNodeModel.ToModel();
				mapModel.RootNodeModel = rootNodeModel;
				// This step runs after both the child maps and RootNodeModel are in place, because
				// it matches nodes from NodeModels against ChildFileModels. A node whose
				// ContentMapIdentifiers lists "m2" gets the child map with Identifier "m2" added
				// to ContentMapModels; identifiers with no matching child are ignored.
				foreach (var item in mapModel.NodeModels.Where(s => s.ContentMapIdentifiers != null && s.ContentMapIdentifiers.Any()))
				{
					foreach (var childItem in mapModel.ChildFileModels)
					{
						if (item.ContentMapIdentifiers.Contains(childItem.Identifier))
						{
							item.ContentMapModels.Add(childItem);
						}
					}
				}
				// Back-link from the root node to the map that owns it.
				rootNodeModel.MapModel = mapModel;

			}
			return mapModel;
		}

		public static List<MMMapExportModel> ToExportList(this List<MapModel> sourceList)
		{
			List<MMMapExportModel> mapList = new List<MMMapExportModel>();
			foreach (var item in sourceList)
			{
				var mapExp = item.ToExportEntity();
				mapList.Add(mapExp);
			}
			return mapList;
		}

		public static List<MapModel> ToModelList(this List<MMMapExportModel> sourceList)
		{
			List<MapModel> mapList = new List<MapModel>();
			foreach (var item in sourceList)
			{
				var map = item.ToModel();
				mapList.Add(map);
			}
			return mapList;
		}
		#endregion

		#region NodeModel 转换

		/// <summary>
		/// Converts the node and all its sub-nodes depth first, so the result carries the whole
		/// subtree.
		/// </summary>
		public static MMNodeExportModel ToExportEntity(this NodeModel source)
		{
			if (source == null)
			{
				return null;
			}
			var exportEntity = new MMNodeExportModel();
			exportEntity.identifier = source.Identifier;
			exportEntity.parentIdentifier = source.ParentIdentifier;
			exportEntity.mapIdentifier = source.MapIdentifier;
			exportEntity.nodeType = (int)source.NodeType;
			// Image nodes export their picture URL and no text; other node types export only the
			// text and leave contentImageURL unset.
			if (source.NodeType == MMNodeType.Image)
			{
				exportEntity.nodeString = null;
				exportEntity.contentImageURL = source.ContentImageUrl;
			}
			else
			{
				exportEntity.nodeString = source.NodeString;
			}
			exportEntity.hideSubNode = source.HideSubNode;
			// SubNodeIdentifiers must be non-null here, since ToList is called on it directly.
			exportEntity.subNodeIdentifiers = source.SubNodeIdentifiers.ToList();
			// Font goes out as a string map with keys "Name", "size" and "style"; ToModel reads
			// the same keys, and the keys are case-sensitive.
			exportEntity.font = new Dictionary<string, string>();
			exportEntity.font.Add("Name", source.FontName);
			exportEntity.font.Add("size", source.FontSize.ToString());
			exportEntity.font.Add("style", source.FontStyle.ToString());
			// Empty colors are skipped and leave the field null; ListFromColor writes four
			// channels in the order R, G, B, A.
			if (!string.IsNullOrEmpty(source.TextColor))
			{
				exportEntity.textColor = ListFromColor(source.TextColor);
			}
			if (!string.IsNullOrEmpty(source.BorderColor))
			{
				exportEntity.borderColor = ListFromColor(source.BorderColor);
			}
			if (!string.IsNullOrEmpty(source.ContentColor))
			{
				exportEntity.contentColor = ListFromColor(source.ContentColor);
			}
			// ImageSize's Key and Value become a two-item list, which is the exact shape ToModel
			// requires.
			exportEntity.imageSize = new List<double>();
			exportEntity.imageSize.Add(source.ImageSize.Key);
			exportEntity.imageSize.Add(source.ImageSize.Value);
			if (source.ContentMapIdentifiers != null)
			{
				exportEntity.contentMapIdentifiers = source.ContentMapIdentifiers.ToList();
			}
			if (source.LeftNodeIDs != null)
			{
				exportEntity.leftNodeIDs = source.LeftNodeIDs.ToList();
			}
			if (source.RightNodeIDs != null)
			{

				exportEntity.rightNodeIDs = source.RightNodeIDs.ToList();
			}
			if (source.CustomContentWidth != null)
			{
				exportEntity.customContentWidth = source.CustomContentWidth;
			}
			exportEntity.alignment = (int)source.Alignment;
			if (source.SubNodeModels != null)
			{
				exportEntity.subNodeModels = new List<MMNodeExportModel>();
				foreach (var item in source.SubNodeModels)
				{
					var subNodeModel = item.ToExportEntity();
					exportEntity.subNodeModels.Add(subNodeModel);
				}
			}
			// Formula and link copies are guarded separately. A failure in one is published as a
			// SendMessageEvent and leaves only that field unset, while the rest of the node still
			// exports.
			try
			{
				if (source.FormulaModels != null)
				{
					exportEntity.formulaString = source.FormulaModels.ToList();
				}
			}
			catch (Exception ex)
			{
				TrackedMessage message = new TrackedMessage("公式信息转换失败！", MessageType.Error, ex, false);
				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
			}
			try
			{
				if (source.LinkModels != null)
				{
					exportEntity.linkModels = source.LinkModels.ToList();
				}
			}
			catch (Exception ex)
			{
				TrackedMessage message = new TrackedMessage("链接信息转换失败！", MessageType.Error, ex, false);
				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
			}
			return exportEntity;
		}

		public static NodeModel ToModel(this MMNodeExportModel source)
		{
			if (source == null)
			{
				return null;
			}
			var nodeModel = new NodeModel();
			nodeModel.Identifier = source.identifier;
			nodeModel.ParentIdentifier = source.parentIdentifier;
			nodeModel.MapIdentifier = source.mapIdentifier;
			nodeModel.NodeType = (MMNodeType)source.nodeType;
			nodeModel.HideSubNode = source.hideSubNode;
			nodeModel.NodeString = source.nodeString;
			nodeModel.ContentImageUrl = source.contentImageURL;
			// A missing sub-node ID list becomes an empty collection, so later code can iterate it
			// without a null check.
			if (source.subNodeIdentifiers == null)
			{
				nodeModel.SubNodeIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>();
			}
			else
			{
				nodeModel.SubNodeIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.subNodeIdentifiers);
			}
			if (source.customContentWidth != null)
			{
				nodeModel.CustomContentWidth = source.customContentWidth;
			}
			if (source.font != null)
			{
				if (source.font.ContainsKey("Name"))
				{
					nodeModel.FontName = source.font["Name"];
				}
				// Size and style are parsed with Convert.ToInt16; a value that is not a valid
				// 16-bit integer throws here.
				if (source.font.ContainsKey("size"))
				{
					nodeModel.FontSize = Convert.ToInt16(source.font["size"]);
				}
				if (source.font.ContainsKey("style"))
				{
					nodeModel.FontStyle = Convert.ToInt16(source.font["style"]);
				}
			}
			// Each color is filled only while the new model has none. ColorFromList returns null
			// for a missing list and an empty string for fewer than three channels.
			if (string.IsNullOrEmpty(nodeModel.TextColor))
			{
				nodeModel.TextColor = ColorFromList(source.textColor);
			}
			if (string.IsNullOrEmpty(nodeModel.BorderColor))
			{
				nodeModel.BorderColor = ColorFromList(source.borderColor);
			}
			if (string.IsNullOrEmpty(nodeModel.ContentColor))
			{
				nodeModel.ContentColor = ColorFromList(source.contentColor);
			}
			// Sizes are doubles in the export and are truncated to int, so [120.7, 80.2] becomes
			// (120, 80). A list of any other length keeps the model's default.
			if (source.imageSize != null && source.imageSize.Count == 2)
			{
				nodeModel.ImageSize = new KeyValuePair<int, int>((int)source.imageSize[0], (int)source.imageSize[1]);

			}
			// Size and location are not part of the export and are reset to (0, 0) on every
			// import.
			nodeModel.NodeSize = new KeyValuePair<int, int>(0, 0);
			nodeModel.NodeLocation = new KeyValuePair<int, int>(0, 0);
			if (source.contentMapIdentifiers != null)
			{
				nodeModel.ContentMapIdentifiers = new System.Collections.ObjectModel.ObservableCollection<string>(source.contentMapIdentifiers);
			}
			if (source.leftNodeIDs != null)
			{
				nodeModel.LeftNodeIDs = new System.Collections.ObjectModel.ObservableCollection<string>(source.leftNodeIDs);
			}
			if (source.rightNodeIDs != null)
			{
				nodeModel.RightNodeIDs = new System.Collections.ObjectModel.ObservableCollection<string>(source.rightNodeIDs);
			}
			if (source.formulaString != null)
			{
				nodeModel.FormulaModels = new System.Collections.ObjectModel.ObservableCollection<FormulaModel>(source.formulaString);
			}
			if (source.linkModels != null)
			{
				nodeModel.LinkModels = new System.Collections.ObjectModel.ObservableCollection<LinkModel>(source.linkModels);
			}
			// Image bytes are not stored in the export. They are loaded from the temp image folder
			// by node Identifier, and stay unset when GetExImagePath returns an empty string.
			if (source.nodeType == (int)MMNodeType.Image)
			{
				var exPath = GetExImagePath(nodeModel.Identifier);
				if (!string.IsNullOrEmpty(exPath))
				{
					nodeModel.ContentImage = ReadFileToByte(exPath);
				}
			}
			nodeModel.Alignment = (MMTextAlignment)source.alignment;
			// Sub-nodes are rebuilt first, so the left and right ID lists below resolve to these
			// same NodeModel instances.
			if (source.subNodeModels != null)
			{
				nodeModel.SubNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
				foreach (var item in source.subNodeModels)
				{
					var subNode = item.ToModel();
					subNode.ParentNodeModel = nodeModel;
					nodeModel.SubNodeModels.Add(subNode);
				}
				if (source.leftNodeIDs != null)
				{
					nodeModel.LeftNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
					// IDs are resolved in list order to the first sub-node with that Identifier,
					// and unknown IDs are skipped. For example, left IDs ["b", "x"] with sub-nodes
					// a, b and c give LeftNodeModels [b].
					foreach (var item in source.leftNodeIDs)
					{
						foreach (var subitem in nodeModel.SubNodeModels)
						{
							if (subitem.Identifier.Equals(item))
							{
								nodeModel.LeftNodeModels.Add(subitem);
								break;
							}
						}
					}
				}
				if (source.rightNodeIDs != null)
				{
					// Right IDs are resolved the same way into RightNodeModels; neither side list
					// is built when subNodeModels is null.
					nodeModel.RightNodeModels = new System.Collections.ObjectModel.ObservableCollection<NodeModel>();
					foreach (var item in source.rightNodeIDs)
					{
						foreach (var subitem in nodeModel.SubNodeModels)
						{
							if (subitem.Identifier.Equals(item))
							{
								nodeModel.RightNodeModels.Add(subitem);
								break;
							}
						}
					}
				}
			}
			
			return nodeModel;
		}

		public static List<NodeModel> ToModelList(this List<MMNodeExportModel> sourceList)
		{
			List<NodeModel> nodeModelList = new List<NodeModel>();
			foreach (var item in sourceList)
			{
				var nodeModel = item.ToModel();
				nodeModelList.Add(nodeModel);
			}
			return nodeModelList;
		}


		public static List<MMNodeExportModel> ToExportList(this List<NodeModel> sourceList)
		{
			List<MMNodeExportModel> nodeList = new List<MMNodeExportModel>();
			foreach (var item in sourceList)
			{
				var nodeExp = item.ToExportEntity();
				nodeList.Add(nodeExp);
			}
			return nodeList;
		}

		#endregion

		#region private method

		/// <summary>
		/// Reads channels 0 to 2 as red, green and blue, ignores any fourth channel and always uses
		/// alpha 255. For example, [255, 128, 0, 40] gives an opaque color with R=255, G=128, B=0,
		/// which is passed to ColorUtil.ColorToHex. Values are truncated to int, and a value
		/// outside 0 to 255 makes Color.FromArgb throw.
		/// </summary>
		private static string ColorFromList(List<double> colorList)
		{
			if (colorList == null)
			{
				return null;
			}
			if (colorList.Count < 3)
			{
				return "";
			}
			var color = System.Drawing.Color.FromArgb(255, (int)colorList[0], (int)colorList[1], (int)colorList[2]);
			return ColorUtil.ColorToHex(color);
		}

		/// <summary>
		/// The channel order R, G, B, A matches ColorFromList, which reads only the first three.
		/// </summary>
		private static List<double> ListFromColor(string colorStr)
		{
			var color = ColorUtil.HexToColor(colorStr);
			var list = new List<double>() { color.R, color.G, color.B, color.A };

			return list;
		}

		/// <summary>
		/// Returns the image path for a node only when the file exists inside the temp image folder
		/// under the user's roaming ApplicationData; otherwise returns an empty string.
		/// </summary>
		private static string GetExImagePath(string identifier)
		{
			string imageFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MindNetAPP\MindNet\1.0.0.0\temp\image";
			string fileName = imageFolder + @"\" + identifier;
			string fullPath;
			string folderPrefix;
			try
			{
				// Normalizing both paths resolves segments such as ".." in the identifier. An
				// identifier that Path.GetFullPath rejects gives an empty string.
				fullPath = Path.GetFullPath(fileName);
				// The trailing separator makes the StartsWith check accept only paths inside the
				// folder, so a sibling folder whose name merely begins with the same text does not
				// match.
				folderPrefix = Path.GetFullPath(imageFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}
			catch (Exception)
			{
				return "";
			}
			if (!fullPath.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (!File.Exists(fullPath))
			{
				return "";
			}
			// The composed path is returned, not the normalized fullPath.
			return fileName;
		}

		#endregion

		/// <summary>
		/// Reads the whole file into memory. On any failure it publishes an error message and
		/// returns the empty array it started with, and the stream is closed in finally either way.
		/// </summary>
		private static byte[] ReadFileToByte(string fileName)
		{
			FileStream fs = null;
			byte[] buffer = new byte[] { };
			try
			{
				fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				BinaryReader br = new BinaryReader(fs);
				br.BaseStream.Seek(0, SeekOrigin.Begin);
				buffer = br.ReadBytes((int)br.BaseStream.Length);
			}
			catch (Exception ex)
			{
				TrackedMessage message = new TrackedMessage("读取图片错误！", MessageType.Error, ex);
				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
			return buffer;
		}
	}
}
