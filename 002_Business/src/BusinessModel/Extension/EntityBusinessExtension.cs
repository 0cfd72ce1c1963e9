/*
 * Converts between storage rows (WorkSpaceTable, FileTable, NodeTable, RecycleTable and the
 * formula group and item tables) and the business models, in both directions. The list methods map
 * item by item. Plain columns copy across, and enum columns are cast to and from int. Richer node
 * fields are packed into strings: id lists are joined by commas, font and custom widths become
 * "key=value|" pairs through DictionaryToString and StringToDictionary, sizes and locations become
 * labelled "Width=..,Height=.." text, and links and formulas become JSON. Reading a node also
 * loads image bytes from the user's application data folder and trims trailing whitespace after
 * the last formula.
 */
using Business.BusinessModel.Model;
using Business.Model;
using Entity;
using Infrastucture;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Business.BusinessModel.Extension
{
    public static class EntityBusinessExtension
    {
        /// <summary>
        /// Returns null for a null row; otherwise copies each column, mapping the lower-case time
        /// columns to the PascalCase model properties.
        /// </summary>
        public static WorkSpaceModel ToModel(this WorkSpaceTable source)
        {
            if (source == null)
            {
                return null;
            }

            return new WorkSpaceModel
            {
                identifier = source.identifier,
                lastOpenFileID = source.lastOpenFileID,
                name = source.name,
                rootFileIdentifier = source.rootFileIdentifier,
                UploadTime = source.uploadTime,
                CreateTime = source.createTime,
                ModifyTime = source.modifyTime
            };
        }

        /// <summary>
        /// Inverse of the workspace ToModel; a null model gives a null row.
        /// </summary>
        public static WorkSpaceTable ToTable(this WorkSpaceModel source)
        {
            if (source == null)
            {
                return null;
            }

            return new WorkSpaceTable
            {
                identifier = source.identifier,
                lastOpenFileID = source.lastOpenFileID,
                name = source.name,
                rootFileIdentifier = source.rootFileIdentifier,
                uploadTime = source.UploadTime,
                createTime = source.CreateTime,
                modifyTime = source.ModifyTime
            };
        }

        /// <summary>
        /// Maps in order; a null entry becomes a null model, and a null list throws in the foreach.
        /// </summary>
        public static List<WorkSpaceModel> ToModelList(this List<WorkSpaceTable> sourcelist)
        {
            List<WorkSpaceModel> list = new List<WorkSpaceModel>();
            foreach (var item in sourcelist)
            {
                var workspace = item.ToModel();
                list.Add(workspace);
            }
            return list;
        }

        public static List<WorkSpaceTable> ToTableList(this List<WorkSpaceModel> workSpaceModels)
        {
            List<WorkSpaceTable> list = new List<WorkSpaceTable>();
            foreach (var item in workSpaceModels)
            {
                var table = item.ToTable();
                list.Add(table);
            }
            return list;
        }

        /// <summary>
        /// The int columns are cast straight to the layout, line, map-type and priority enums, so a
        /// number outside an enum's names becomes an unnamed enum value rather than an error.
        /// </summary>
        public static MapModel ToModel(this FileTable source)
        {
            if (source == null)
            {
                return null;
            }
            var model = new MapModel();
            model.Identifier = source.identifier;
            model.SourceIdentifier = source.sourceIdentifier;
            model.LayoutType = (Enum.PageLayoutType)source.layoutType;
            model.LineType = (Enum.MMLineType)source.lineType;
            model.Name = source.name;
            model.ParentIdentifier = source.parentIdentifier;
            // A null or empty column (ToTable writes "" for an empty list) gives an empty
            // collection; "a,b" gives two ids.
            model.ChildsIdentifiers = string.IsNullOrEmpty(source.childsIdentifiers) ? new ObservableCollection<string>() : new ObservableCollection<string>(source.childsIdentifiers.Split(',').ToList());
            model.Expanded = source.expanded;
            model.FileType = (Enum.MMMapType)source.fileType;
            model.SkinIndex = source.skinIndex;
            model.Type = source.type;
            model.WorkSpaceIdentifier = source.workSpaceIdentifier;
            model.RootNodeIdentifier = source.rootNodeIdentifier;
            // Font name, size and style move only as a group: when the stored name is empty, the
            // stored size and style are ignored and the model's font properties keep the values a
            // new MapModel has.
            if (!string.IsNullOrEmpty(source.fontName))
            {
                model.FontName = source.fontName;
                model.FontSize = source.fontSize;
                model.FontStyle = source.fontStyle;
            }
            model.BackColor = source.backColor;
            model.UploadTime = source.uploadTime;
            // Both priority properties come from the single modifyPriority column; ToTable writes
            // back only ModifyPriority, so FileModifyPriority has no column of its own.
            model.ModifyPriority = (Enum.ModifyPriority)source.modifyPriority;
            model.FileModifyPriority = (Enum.ModifyPriority)source.modifyPriority;
            model.ModifyTime = source.modifyTime;
            model.ConflictFileId = source.conflictFileId;
            return model;
        }

        public static FileTable ToTable(this MapModel source)
        {
            if (source == null)
            {
                return null;
            }
            var table = new FileTable();
            table.identifier = source.Identifier;
            table.sourceIdentifier = source.SourceIdentifier;
            table.layoutType = (int)source.LayoutType;
            table.lineType = (int)source.LineType;
            table.name = source.Name;
            table.parentIdentifier = source.ParentIdentifier;
            // Ids must not contain commas, because ToModel rebuilds the list by splitting on ','.
            table.childsIdentifiers = string.Join(",", source.ChildsIdentifiers);
            table.expanded = source.Expanded;
            table.fileType = (int)source.FileType;
            table.skinIndex = source.SkinIndex;
            table.type = source.Type;
            table.workSpaceIdentifier = source.WorkSpaceIdentifier;
            table.rootNodeIdentifier = source.RootNodeIdentifier;
            // Mirrors ToModel: with no font name, the row's font columns keep the values a new
            // FileTable has.
            if (!string.IsNullOrEmpty(source.FontName))
            {
                table.fontName = source.FontName;
                table.fontSize = source.FontSize;
                table.fontStyle = source.FontStyle;
            }
            table.backColor = source.BackColor;
            table.uploadTime = source.UploadTime;
            table.modifyTime = source.ModifyTime;
            table.modifyPriority = (int)source.ModifyPriority;
            table.conflictFileId = source.ConflictFileId;
            return table;
        }

        public static List<FileTable> ToTableList(this List<MapModel> sourceList)
        {
            List<FileTable> list = new List<FileTable>();
            foreach (var item in sourceList)
            {
                var map = item.ToTable();
                list.Add(map);
            }
            return list;
        }

        public static List<MapModel> ToModelList(this List<FileTable> sourceList)
        {
            List<MapModel> list = new List<MapModel>();
            foreach (var item in sourceList)
            {
                var map = item.ToModel();
                list.Add(map);
            }
            return list;
        }

        /// <summary>
        /// Returns null for a null row. Otherwise it unpacks the comma lists, the "key=value|" font
        /// and width strings, the labelled size and location strings and the JSON links and
        /// formulas. Image nodes also get their picture bytes from disk. It throws when the link
        /// JSON cannot be parsed.
        /// </summary>
        public static NodeModel ToModel(this NodeTable source)
        {
            if (source == null)
            {
                return null;
            }
            var model = new NodeModel();
            model.Identifier = source.identifier;
            model.SourceIdentifier = source.sourceIdentifier;
            model.ParentIdentifier = source.parentIdentifier;
            model.MapIdentifier = source.mapIdentifier;
            model.NodeType = (Enum.MMNodeType)source.nodeType;
            model.OldNodeType = (Enum.MMNodeType)source.oldNodeType;
            model.HideSubNode = source.hideSubNode;
            // Only non-image nodes get text here. An empty value becomes a single space, which
            // RemoveLastSpaceAndEnter below trims back to "" unless a formula sits at index 0.
            if (model.NodeType != Enum.MMNodeType.Image)
            {
                model.NodeString = string.IsNullOrEmpty(source.nodeString) ? " " : source.nodeString;
            }
            // A null column gives an empty collection, and ToTable leaves the column null when the
            // list is empty, so empty lists round-trip; "a,b" gives two ids.
            model.SubNodeIdentifiers = source.subNodeIdentifiers == null ? new ObservableCollection<string>() : new ObservableCollection<string>(source.subNodeIdentifiers.Split(',').ToList());
            model.ContentMapIdentifiers = source.contentMapIdentifiers == null ? new ObservableCollection<string>() : new ObservableCollection<string>(source.contentMapIdentifiers.Split(',').ToList());
            // The font string looks like "Name=Arial|size=14|style=1|" or just "size=12|"; each
            // key is read only if present. Size and style go through Convert.ToInt16, so a
            // non-numeric value throws.
            var fontDics = StringToDictionary(source.font);
            if (fontDics.ContainsKey("Name"))
            {
                model.FontName = Convert.ToString(StringToDictionary(source.font)["Name"]);
            }
            if (fontDics.ContainsKey("size"))
            {
                model.FontSize = Convert.ToInt16(StringToDictionary(source.font)["size"]);
            }
            if (fontDics.ContainsKey("style"))
            {
                model.FontStyle = Convert.ToInt16(StringToDictionary(source.font)["style"]);
            }
            model.LeftNodeIDs = source.leftNodeIDs == null ? new ObservableCollection<string>() : new ObservableCollection<string>(source.leftNodeIDs.Split(',').ToList());
            model.RightNodeIDs = source.rightNodeIDs == null ? new ObservableCollection<string>() : new ObservableCollection<string>(source.rightNodeIDs.Split(',').ToList());
            var linkModelList = new List<LinkModel>();
            // An empty or null link column gives an empty list; invalid JSON is logged and
            // rethrown, so the whole node conversion fails.
            try
            {
                if (!string.IsNullOrEmpty(source.link))
                {
                    linkModelList = JsonConvert.DeserializeObject<List<LinkModel>>(source.link);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("链接数据解析错误", e);
                throw;
            }

            model.LinkModels = new ObservableCollection<LinkModel>(linkModelList);

            // Values in this "key=value|" string must be integers: "a=120|b=80|" gives {a:120,
            // b:80}, and a non-numeric value makes Convert.ToInt32 throw. Empty text leaves
            // CustomContentWidth unset.
            if (!string.IsNullOrEmpty(source.customContentWidth))
            {
                model.CustomContentWidth = StringToDictionary(source.customContentWidth)
                .ToDictionary(k => k.Key, v => Convert.ToInt32(v.Value));
            }

            // Missing size text gives (0,0); ToTable always writes the labelled form, so
            // "Width=120,Height=40" reads back as (120,40).
            if (!string.IsNullOrEmpty(source.imageSize))
            {
                model.ImageSize = StringToSize(source.imageSize);
            }
            else
            {
                model.ImageSize = new KeyValuePair<int, int>(0, 0);
            }

            if (!string.IsNullOrEmpty(source.nodeSize))
            {
                model.NodeSize = StringToSize(source.nodeSize);
            }
            else
            {
                model.NodeSize = new KeyValuePair<int, int>(0, 0);
            }

            // Empty location text gives (0,0); otherwise StringToPoint reads the
            // LocationX/LocationY form.
            if (!string.IsNullOrEmpty(source.nodeLocation))
            {
                model.NodeLocation = StringToPoint(source.nodeLocation);
            }
            else
            {
                model.NodeLocation = new KeyValuePair<int, int>(0, 0);
            }

            // Image bytes are found by node id: first <id>.png in the Images folder under the
            // user's application data, then any file in that folder whose path contains the id. If
            // neither exists, ContentImage is left unset.
            if (source.nodeType == (int)Enum.MMNodeType.Image)
            {
                string imageFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MindNetAPP\MindNet\1.0.0.0\Images";

                string imagePath = imageFolder + "\\" + source.identifier + ".png";

                if (File.Exists(imagePath))
                {
                    model.ContentImage = ImageToByte(imagePath);
                }
                else
                {
                    if (Directory.Exists(imageFolder))
                    {
                        // Contains matches anywhere in the full path, and the first match in
                        // GetFiles order wins. When nothing matches, FirstOrDefault gives null and
                        // File.Exists(null) is false, so the read below is skipped without an
                        // error.
                        imagePath = Directory.GetFiles(imageFolder).FirstOrDefault(p => p.Contains(source.identifier));
                        if (File.Exists(imagePath))
                        {
                            model.ContentImage = ImageToByte(imagePath);
                        }
                    }
                }
            }

            model.ContentImageUrl = source.contentImageUrl;
            model.BorderColor = source.borderColor;
            model.ContentColor = source.contentColor;
            model.TextColor = source.textColor;
            model.Alignment = (Enum.MMTextAlignment)source.alignment;
            // ToTable serializes a null FormulaModels as the text "null", which is non-empty here
            // and deserializes back to null, so a missing formula list round-trips.
            if (!string.IsNullOrEmpty(source.formulaString))
            {
                model.FormulaModels = JsonConvert.DeserializeObject<ObservableCollection<FormulaModel>>(source.formulaString);
            }
            // The trim runs only after NodeString and FormulaModels are both set, because it needs
            // the formula positions; a property cannot be passed by ref, so a local copy is
            // trimmed and written back.
            var nodeString = model.NodeString;
            RemoveLastSpaceAndEnter(model.FormulaModels?.ToList(), ref nodeString);
            model.NodeString = nodeString;
            model.NodeImageUploaded = source.nodeImageUploaded;

            return model;
        }

        /// <summary>
        /// 去掉行尾文本中含有公式之后的回车和空格
        /// </summary>
        public static void RemoveLastSpaceAndEnter(List<FormulaModel> formulaModels, ref string text)
        {
            // Text without a trailing space or newline is left as it is. Otherwise, when there are
            // formulas, only the whitespace after the largest formulaLocation is trimmed and the
            // character at that position is kept: "a  " with a formula at 1 becomes "a ". Without
            // formulas, the whole end is trimmed.
            if (string.IsNullOrEmpty(text)) return;
            // Any exception is swallowed; text is assigned only after every step has succeeded, so
            // on failure it keeps its original value.
            try
            {
                if (text.EndsWith(" ") || text.EndsWith("\r\n") || text.EndsWith("\n"))
                {
                    var resText = text;
                    if (formulaModels != null && formulaModels.Any())
                    {
                        var lastFormulaModel = formulaModels.OrderBy(p => p.formulaLocation).Last();
                        // A formula position at or past the end leaves the text unchanged; for
                        // example "x " (length 2) with a formula at 2 stays "x ".
                        if (lastFormulaModel != null && lastFormulaModel.formulaLocation < resText.Length)
                        {
                            var frontText = resText.Substring(0, lastFormulaModel.formulaLocation + 1);
                            var behindText = resText.Substring(lastFormulaModel.formulaLocation + 1).TrimEnd();
                            resText = frontText + behindText;
                        }
                    }
                    else
                    {
                        resText = resText.TrimEnd();
                    }
                    text = resText;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns null for a null model. Empty or null id lists, links and custom widths leave
        /// their columns null rather than writing empty text.
        /// </summary>
        public static NodeTable ToTable(this NodeModel source)
        {
            if (source == null)
            {
                return null;
            }
            var table = new NodeTable();
            table.identifier = source.Identifier;
            table.sourceIdentifier = source.SourceIdentifier;
            table.parentIdentifier = source.ParentIdentifier;
            table.mapIdentifier = source.MapIdentifier;
            table.nodeType = (int)source.NodeType;
            table.oldNodeType = (int)source.OldNodeType;
            table.hideSubNode = source.HideSubNode;
            table.nodeString = source.NodeString;
            if (source.SubNodeIdentifiers != null && source.SubNodeIdentifiers.Count > 0)
            {
                table.subNodeIdentifiers = string.Join(",", source.SubNodeIdentifiers.ToArray());
            }
            if (source.ContentMapIdentifiers != null && source.ContentMapIdentifiers.Count > 0)
            {
                table.contentMapIdentifiers = string.Join(",", source.ContentMapIdentifiers.ToArray());
            }
            if (source.LinkModels != null && source.LinkModels.Count > 0)
            {
                table.link = JsonConvert.SerializeObject(source.LinkModels);
            }
            var fontDics = new Dictionary<string, string>();
            // With no font name, only a size of at least 8 is kept, giving "size=12|"; a smaller
            // size stores an empty font string. With a name, all three keys are stored, for
            // example "Name=Arial|size=14|style=1|".
            if (string.IsNullOrEmpty(source.FontName))
            {
                if (source.FontSize >= 8)
                {
                    fontDics.Add("size", source.FontSize.ToString());
                }
            }
            else
            {
                fontDics.Add("Name", source.FontName);
                fontDics.Add("size", source.FontSize.ToString());
                fontDics.Add("style", source.FontStyle.ToString());
            }
            if (fontDics.Count > 0)
            {
                table.font = DictionaryToString(fontDics);
            }
            else
            {
                table.font = "";
            }
            // Sizes and locations are always written in the labelled form that StringToSize and
            // StringToPoint parse, so a (0,0) size is stored as "Width=0,Height=0".
            table.imageSize = string.Format("Width={0},Height={1}", source.ImageSize.Key, source.ImageSize.Value);
            table.nodeSize = string.Format("Width={0},Height={1}", source.NodeSize.Key, source.NodeSize.Value);
            table.nodeLocation = string.Format("LocationX={0},LocationY={1}", source.NodeLocation.Key, source.NodeLocation.Value);
            if (source.CustomContentWidth != null && source.CustomContentWidth.Count > 0)
            {
                var dictionary = source.CustomContentWidth.ToDictionary(k => k.Key, k => k.Value.ToString());
                table.customContentWidth = DictionaryToString(dictionary);
            }
            if (source.LeftNodeIDs != null && source.LeftNodeIDs.Count > 0)
            {
                table.leftNodeIDs = string.Join(",", source.LeftNodeIDs.ToArray());
            }
            if (source.RightNodeIDs != null && source.RightNodeIDs.Count > 0)
            {
                table.rightNodeIDs = string.Join(",", source.RightNodeIDs.ToArray());
            }
            table.contentImageUrl = source.ContentImageUrl;
            table.alignment = (int)source.Alignment;
            table.textColor = source.TextColor;
            table.contentColor = source.ContentColor;
            table.borderColor = source.BorderColor;
            table.formulaString = JsonConvert.SerializeObject(source.FormulaModels);
            table.nodeImageUploaded = source.NodeImageUploaded;

            return table;
        }

        /// <summary>
        /// Each node is converted on its own, including the image file lookup, so every image node
        /// in the list costs its own disk checks.
        /// </summary>
        public static List<NodeModel> ToModelList(this List<NodeTable> sourceList)
        {
            List<NodeModel> list = new List<NodeModel>();
            foreach (var item in sourceList)
            {
                var model = item.ToModel();
                list.Add(model);
            }
            return list;
        }

        public static List<NodeTable> ToTableList(this List<NodeModel> sourceList)
        {
            List<NodeTable> list = new List<NodeTable>();
            foreach (var item in sourceList)
            {
                var table = item.ToTable();
                list.Add(table);
            }
            return list;
        }

        /// <summary>
        /// A null source throws NullReferenceException; the int type column is cast to
        /// RecycleRecordType with no range check.
        /// </summary>
        public static RecycleRecord ToRecycleRecord(this RecycleTable source)
        {
            return new RecycleRecord
            {
                identifier = source.identifier,
                type = (Enum.RecycleRecordType)source.type,
                name = source.name
            };
        }

        /// <summary>
        /// Convert.ToInt32 on the enum gives its underlying number, the value that the cast in
        /// ToRecycleRecord turns back into the enum.
        /// </summary>
        public static RecycleTable ToRecycleTable(this RecycleRecord source)
        {
            return new RecycleTable
            {
                identifier = source.identifier,
                type = Convert.ToInt32(source.type),
                name = source.name
            };
        }

        public static List<RecycleTable> ToRecycleTableList(this List<RecycleRecord> sourceList)
        {
            var list = new List<RecycleTable>();
            foreach (var item in sourceList)
            {
                var table = item.ToRecycleTable();
                list.Add(table);
            }
            return list;
        }

        public static List<RecycleRecord> ToRecycleRecordList(this List<RecycleTable> sourceList)
        {
            var list = new List<RecycleRecord>();
            foreach (var item in sourceList)
            {
                var record = item.ToRecycleRecord();
                list.Add(record);
            }
            return list;
        }

        #region FormulaDataBusiness

        /// <summary>
        /// Only the group's own columns are read; FormulaItemModels starts as an empty list and
        /// items are not loaded here.
        /// </summary>
        public static FormulaGroupModel ToFormulaGroup(this Entity.DbEntities.FormulaGroupTable source)
        {
            return new FormulaGroupModel
            {
                Identifier = source.identifier,
                Name = source.name,
                GroupIndex = source.groupindex,
                Type = (Enum.FormulaGroupType)source.type,
                FormulaItemModels = new List<FormulaItemModel>()
            };
        }

        /// <summary>
        /// A null or empty list gives an empty result instead of throwing.
        /// </summary>
        public static List<FormulaGroupModel> ToFormulaGroupList(this List<Entity.DbEntities.FormulaGroupTable> sourceList)
        {
            var formulaGroupList = new List<FormulaGroupModel>();
            if (sourceList != null && sourceList.Any())
            {
                sourceList.ForEach(formulaGroupTable =>
                {
                    var formulaGroupModel = ToFormulaGroup(formulaGroupTable);
                    formulaGroupList.Add(formulaGroupModel);
                });
            }
            return formulaGroupList;
        }

        /// <summary>
        /// Items are not written with the group; they are stored separately through
        /// ToFormulaItemTable, each carrying a groupIdentifier.
        /// </summary>
        public static Entity.DbEntities.FormulaGroupTable ToFormulaGroupTable(this FormulaGroupModel source)
        {
            return new Entity.DbEntities.FormulaGroupTable
            {
                identifier = source.Identifier,
                name = source.Name,
                groupindex = source.GroupIndex,
                type = Convert.ToInt32(source.Type)
            };
        }

        public static List<Entity.DbEntities.FormulaGroupTable> ToFormulaGroupTableList(this List<FormulaGroupModel> sourceList)
        {
            var formulaGroupTables = new List<Entity.DbEntities.FormulaGroupTable>();
            if (sourceList != null && sourceList.Any())
            {
                sourceList.ForEach(formulaGroupModel =>
                {
                    var formulaGroupTable = ToFormulaGroupTable(formulaGroupModel);
                    formulaGroupTables.Add(formulaGroupTable);
                });
            }
            return formulaGroupTables;
        }

        /// <summary>
        /// Only the id, key, group id and index are stored; Latex, SourceName, Editing and CanEdit
        /// have no column in this row.
        /// </summary>
        public static Entity.DbEntities.FormulaItemTable ToFormulaItemTable(this FormulaItemModel source)
        {
            return new Entity.DbEntities.FormulaItemTable
            {
                identifier = source.Identifier,
                key = source.Key,
                groupIdentifier = source.GroupIdentifier,
                itemindex = source.ItemIndex
            };
        }

        public static List<Entity.DbEntities.FormulaItemTable> ToFormulaItemTableList(this List<FormulaItemModel> sourceList)
        {
            var formulaItemTables = new List<Entity.DbEntities.FormulaItemTable>();
            if (sourceList != null && sourceList.Any())
            {
                sourceList.ForEach(formulaItemModel =>
                {
                    var formulaItemTable = ToFormulaItemTable(formulaItemModel);
                    formulaItemTables.Add(formulaItemTable);
                });
            }
            return formulaItemTables;
        }
        #endregion

        #region 辅助转换

        /// <summary>
        /// Writes each non-null pair as "key=value|", so {Name:Arial, size:14} gives
        /// "Name=Arial|size=14|". Keys and values must not contain '|' or '=' if StringToDictionary
        /// is to read them back. A null dictionary gives "".
        /// </summary>
        private static string DictionaryToString(Dictionary<string, string> dic)
        {
            if (dic == null)
            {
                return "";
            }
            string results = "";

            foreach (string key in dic.Keys)
            {
                if (dic[key] != null)
                {
                    results += key + "=" + dic[key] + "|";
                }
            }
            return results;
        }
        /// <summary>
        /// Splits on '|', dropping empty parts, then splits each part on '='. Parts without '=' are
        /// skipped and anything after a second '=' is lost. A repeated key makes Dictionary.Add
        /// throw, and null or empty text gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> StringToDictionary(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new Dictionary<string, string>();
            }

            Dictionary<string, string> dic = new Dictionary<string, string>();

            foreach (string item in value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] temp = item.Split(new char[] { '=' });
                if (temp.Length > 1)
                {
                    dic.Add(temp[0], temp[1]);
                }
            }
            return dic;
        }

        /// <summary>
        /// Strips braces and the Width=/Height= labels, then needs exactly two comma parts:
        /// "Width=120.7,Height=40" gives (120,40) because the doubles are truncated toward zero.
        /// Any other number of parts gives (0,0); a non-numeric part throws.
        /// </summary>
        private static KeyValuePair<int, int> StringToSize(string sizeStr)
        {
            sizeStr = sizeStr.Replace("{", "").Replace("}", "").Replace("Width=", "").Replace("Height=", "");
            string[] temp = System.Text.RegularExpressions.Regex.Split(sizeStr, ",");
            int width = 0;
            int height = 0;
            if (temp.Length == 2)
            {
                width = (int)Convert.ToDouble(temp[0]);
                height = (int)Convert.ToDouble(temp[1]);
            }
            return new KeyValuePair<int, int>(width, height);
        }

        /// <summary>
        /// Writes the unlabelled "120,40" form, which StringToSize also accepts because label
        /// removal then finds nothing to strip.
        /// </summary>
        private static string SizeToString(KeyValuePair<int, int> size)
        {
            return size.Key.ToString() + "," + size.Value.ToString();
        }

        /// <summary>
        /// Follows the same rules as StringToSize with the LocationX=/LocationY= labels:
        /// "LocationX=10,LocationY=25" gives (10,25).
        /// </summary>
        private static KeyValuePair<int, int> StringToPoint(string pointStr)
        {
            pointStr = pointStr.Replace("{", "").Replace("}", "").Replace("LocationX=", "").Replace("LocationY=", "");
            string[] temp = System.Text.RegularExpressions.Regex.Split(pointStr, ",");
            int x = 0;
            int y = 0;
            if (temp.Length == 2)
            {
                x = (int)Convert.ToDouble(temp[0]);
                y = (int)Convert.ToDouble(temp[1]);
            }
            return new KeyValuePair<int, int>(x, y);
        }

        private static string PointToString(KeyValuePair<int, int> location)
        {
            return location.Key.ToString() + "," + location.Value.ToString();
        }

        /// <summary>
        /// Reads the whole file into memory; a missing or unreadable file throws.
        /// </summary>
        private static byte[] ImageToByte(string imagePath)
        {
            return File.ReadAllBytes(imagePath);
        }
        #endregion

    }
}
