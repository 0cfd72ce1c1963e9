/*
 * Converts workspace, map and node models to and from the server-side models used for cloud JSON
 * exchange, in both directions. Collection fields on maps and nodes travel as JSON array strings.
 * Going out, null collections on the source model are replaced with empty ones and empty-string
 * entries are removed in place, so the caller's model is changed. Coming in, each array string
 * first passes through CheckAndCorrect, which falls back to "[]" and writes the result back onto
 * the server object. Colors lose '#' when sent and get it back when read, fonts travel as a string
 * dictionary, and image sizes as "w,h". The list helpers run each item through the single-item
 * converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Business.BusinessModel.Model;
using Business;
using Business.Enum;
using Business.Model;
using Business.JsonData;
using Infrastucture.EventNames;
using Infrastucture;
using Business.ICloud;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Business.BusinessModel.Extension {
    public static class BusinessToJsonExtension {
        /// <summary>
        /// 将WorkSpace Json 转换为 WorkSpaceModel 数据
        /// </summary>
        public static WorkSpaceModel ToModel(this ServerSpaceModel source) {
            // Null input gives null output, and the list helpers below pass that null on into
            // their results.
            if (source == null)
                return null;
            // Only these four fields are copied; UploadTime and DeviceCode stay unset here, unlike
            // in the WorkSpaceInfo overload.
            var workspace = new WorkSpaceModel {
                identifier = source.identifier,
                lastOpenFileID = source.lastOpenFileID,
                name = source.name,
                rootFileIdentifier = source.rootFileIdentifier
            };
            
            return workspace;
        }

        /// <summary>
        /// 将 WorkSpaceModel 转为 Json 数据
        /// </summary>
        public static ServerSpaceModel ToEntity(this WorkSpaceModel source) {
            if (source == null)
                return null;
            ServerSpaceModel serverSpaceModel = new ServerSpaceModel {
                identifier = source.identifier,
                lastOpenFileID = source.lastOpenFileID,
                name = source.name,
                rootFileIdentifier = source.rootFileIdentifier
            };

            return serverSpaceModel;
        }

        /// <summary>
        /// 将 List<workSpaceModel> 转为 List<ServerSpaceModel>
        /// </summary>
        public static List<ServerSpaceModel> ToEntityList(this List<WorkSpaceModel> sourcelist) {
            // A null list throws in the foreach; a null item adds a null entry, because ToEntity
            // returns null and the result is not checked.
            List<ServerSpaceModel> serverSpaceModels = new List<ServerSpaceModel>();

            foreach (var item in sourcelist) {
                ServerSpaceModel serverSpaceModel = ToEntity(item);
                serverSpaceModels.Add(serverSpaceModel);
            }
            return serverSpaceModels;
        }

        /// <summary>
        /// 将 List<ServerSpaceModel> 转为 List<WorkSpaceModel>
        /// </summary>
        public static List<WorkSpaceModel> ToModelList(this List<ServerSpaceModel> serverSpaceModels) {
            List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();

            // As in ToEntityList, null items become null entries rather than being skipped.
            foreach (var item in serverSpaceModels) {
                WorkSpaceModel workSpaceModel = ToModel(item);
                workSpaceModels.Add(workSpaceModel);
            }
            return workSpaceModels;
        }

        /// <summary>
        /// Unlike ToModel, this also copies upload time and device code; it has no null check, so a
        /// null item would throw.
        /// </summary>
        public static List<WorkSpaceModel> ToModelList(this List<WorkSpaceInfo> workspaceInfos) {
            List<WorkSpaceModel> workSpaceModels = new List<WorkSpaceModel>();
            foreach (var item in workspaceInfos) {
                var workSpaceModel = new WorkSpaceModel();
                workSpaceModel.name = item.name;
                workSpaceModel.identifier = item.identifier;
                workSpaceModel.rootFileIdentifier = item.rootFileIdentifier;
                workSpaceModel.lastOpenFileID = item.lastOpenFileID;
                workSpaceModel.UploadTime = item.uploadTime;
                workSpaceModel.DeviceCode = item.deviceCode;
                workSpaceModels.Add(workSpaceModel);
            }
            return workSpaceModels;
        }

        /// <summary>
        /// 将 MapModel 转为 Json 数据
        /// </summary>
        public static ServerMapModel ToEntity(this MapModel source) {
            if (source == null) {
                return null;
            }

            ServerMapModel serverMapModel = new ServerMapModel();
            serverMapModel.identifier = source.Identifier;
            // Enums are stored as their int values and cast back in ToModel, so renumbering enum
            // members changes the meaning of stored data.
            serverMapModel.layoutType = (int)source.LayoutType;
            serverMapModel.lineType = (int)source.LineType;
            serverMapModel.name = source.Name;
            serverMapModel.parentIdentifier = source.ParentIdentifier;
            // This mutates the caller's model: after the call ChildsIdentifiers is an empty
            // collection instead of null.
            if (source.ChildsIdentifiers == null) {
                source.ChildsIdentifiers = new ObservableCollection<string>();
            }
            // Empty entries are removed from the caller's own collection before serializing, e.g.
            // ["a","","b"] is sent as ["a","b"].
            RemoveEmptyString(source.ChildsIdentifiers);
            //子文件列表用Json序列化成字符串
            serverMapModel.childsIdentifiers = JsonConvert.SerializeObject(source.ChildsIdentifiers);
            serverMapModel.expanded = source.Expanded;
            serverMapModel.type = (int)source.FileType;
            serverMapModel.skinIndex = source.SkinIndex;
            serverMapModel.workSpaceIdentifier = source.WorkSpaceIdentifier;
            serverMapModel.rootNodeIdentifier = source.RootNodeIdentifier;
            serverMapModel.uploadTime = source.UploadTime;
            // Only High maps to true and every other priority maps to false; ToModel never reads
            // priority back.
            if (source.ModifyPriority == ModifyPriority.High)
                serverMapModel.priority = true;
            else
                serverMapModel.priority = false;
            

            return serverMapModel;
        }

        /// <summary>
        /// 从Json 数据 装配成 MapModel
        /// </summary>
        public static MapModel ToModel(this ServerMapModel source) {
            //如果表为空，则返回空
            if (source == null) {
                return null;
            }

            MapModel mapModel = new MapModel();
            mapModel.Identifier = source.identifier;
            mapModel.LayoutType = (PageLayoutType)source.layoutType;
            mapModel.LineType = (MMLineType)source.lineType;
            mapModel.Name = source.name;
            mapModel.ParentIdentifier = source.parentIdentifier;
            // When the string is null or empty, ChildsIdentifiers keeps whatever value MapModel
            // starts with.
            if (!string.IsNullOrEmpty(source.childsIdentifiers)) {
                // The corrected string is also written back onto source; a malformed value such as
                // "a,b" becomes "[]" and yields an empty collection.
                source.childsIdentifiers = CheckAndCorrect(source.childsIdentifiers);
                mapModel.ChildsIdentifiers = JsonConvert.DeserializeObject<ObservableCollection<string>>(source.childsIdentifiers);
            }

            mapModel.Expanded = source.expanded;
            // The stored int is kept twice, once cast to the enum and once raw.
            mapModel.FileType = (MMMapType)source.type;
            mapModel.Type = source.type;
            mapModel.SkinIndex = source.skinIndex;
            mapModel.WorkSpaceIdentifier = source.workSpaceIdentifier;
            mapModel.RootNodeIdentifier = source.rootNodeIdentifier;
            mapModel.UploadTime = source.uploadTime;
            // The server's weights value feeds this property, and ToEntity has no matching write.
            mapModel.CloudHightPriorityModifyTime = source.weights;
            mapModel.DeviceCode = source.deviceCode;
            return mapModel;
        }

        /// <summary>
        /// 将 List<MapModel> 转为 List<MapTable>
        /// </summary>
        public static List<ServerMapModel> ToEntityList(this List<MapModel> sourceList) {
            List<ServerMapModel> serverMapModels = new List<ServerMapModel>();

            // Null items produce null entries here, whereas ToModelList drops them.
            foreach (var item in sourceList) {
                ServerMapModel serverMapModel = ToEntity(item);
                serverMapModels.Add(serverMapModel);
            }
            return serverMapModels;
        }

        /// <summary>
        /// 将 List<MapTable> 转为 List<MapModel>
        /// </summary>
        public static List<MapModel> ToModelList(this List<ServerMapModel> sourceList) {
            List<MapModel> mapModels = new List<MapModel>();

            foreach (var item in sourceList) {
                MapModel mapModel = ToModel(item);
                // ToModel returns null only for null input, so this filters out null items.
                if (mapModel != null) {
                    mapModels.Add(mapModel);
                }
            }
            return mapModels;
        }

        public static NodeModel ToModel(this ServerNodeModel source) {
            // Every failure in the conversion is published as an error message and then rethrown
            // to the caller.
            try {
                if (source == null) {
                    return null;
                }
                NodeModel nodeModel = new NodeModel();
                nodeModel.Identifier = source.identifier;
                nodeModel.ParentIdentifier = source.parentIdentifier;
                nodeModel.MapIdentifier = source.mapIdentifier;
                nodeModel.NodeType = (MMNodeType)source.nodeType;
                nodeModel.HideSubNode = source.hideSubNode;
                nodeModel.NodeString = source.nodeString;
                if (!string.IsNullOrEmpty(source.subNodeIdentifiers)) {
                    // Each array field follows the same steps: sanitize, write back to source,
                    // then deserialize.
                    source.subNodeIdentifiers = CheckAndCorrect(source.subNodeIdentifiers);
                    nodeModel.SubNodeIdentifiers = JsonConvert.DeserializeObject<ObservableCollection<string>>(source.subNodeIdentifiers);
                }
                if (!string.IsNullOrEmpty(source.contentMapIdentifiers)) {
                    source.contentMapIdentifiers = CheckAndCorrect(source.contentMapIdentifiers);
                    nodeModel.ContentMapIdentifiers = JsonConvert.DeserializeObject<ObservableCollection<string>>(source.contentMapIdentifiers);
                }
                if (!string.IsNullOrEmpty(source.leftNodeIDs)) {
                    source.leftNodeIDs = CheckAndCorrect(source.leftNodeIDs);                    
                    nodeModel.LeftNodeIDs = JsonConvert.DeserializeObject<ObservableCollection<string>>(source.leftNodeIDs);
                }
                if (!string.IsNullOrEmpty(source.rightNodeIDs)) {
                    source.rightNodeIDs = CheckAndCorrect(source.rightNodeIDs);                    
                    nodeModel.RightNodeIDs = JsonConvert.DeserializeObject<ObservableCollection<string>>(source.rightNodeIDs);
                }
                // link holds a serialized LinkModel array, which goes through the same bracket
                // check as the identifier lists.
                if (!string.IsNullOrEmpty(source.link)) {
                    source.link = CheckAndCorrect(source.link);                    
                    nodeModel.LinkModels = JsonConvert.DeserializeObject<ObservableCollection<LinkModel>>(source.link);
                }
                // The font string is a dictionary with keys "Name", "size" and "style", the last
                // two as text, e.g. {"Name":"Arial","size":"12","style":"1"} gives FontSize 12 and
                // FontStyle 1. A missing key leaves that property at its default, and a
                // non-numeric size or style throws into the outer catch.
                if (source.font != null) {
                    //FontName: font["Name"], FontSize: font[size] ,FontStyle:font[style] 
                    Dictionary<string, string> fontData = JsonConvert.DeserializeObject<Dictionary<string, string>>(source.font);
                    if (fontData != null) {
                        if (fontData.ContainsKey("Name")) {
                            nodeModel.FontName = fontData["Name"];
                        }
                        if (fontData.ContainsKey("size")) {
                            nodeModel.FontSize = Convert.ToInt32(fontData["size"]);
                        }
                        if (fontData.ContainsKey("style")) {
                            nodeModel.FontStyle = Convert.ToInt32(fontData["style"]);
                        }
                    }
                }
                
                // This inner try keeps a bad width value from failing the whole node: the error is
                // reported and CustomContentWidth is left unset, whereas other errors reach the
                // outer catch and are rethrown.
                try {
                    if (!string.IsNullOrEmpty(source.mutiContentWidth)) {
                        nodeModel.CustomContentWidth = JsonConvert.DeserializeObject<Dictionary<string, int>>(source.mutiContentWidth);
                    }
                } catch (Exception ex) {
                    //应对版本升级带来的数据问题出错
                    var trackMsg = new TrackedMessage("解析节点宽度数据时出错！", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackMsg);
                }
                if (!string.IsNullOrEmpty(source.imageSize)) {
                    // See StringToSize; a missing size leaves ImageSize at its default.
                    nodeModel.ImageSize = StringToSize(source.imageSize);
                }
                // Size and location are not stored on the server and always start at (0,0) after
                // loading.
                nodeModel.NodeSize = new KeyValuePair<int, int>(0, 0);
                nodeModel.NodeLocation = new KeyValuePair<int, int>(0, 0);
                // The server stores colors without '#', so the prefix is restored, e.g. "FF0000"
                // becomes "#FF0000"; values that already start with '#' and null or empty values
                // pass through unchanged.
                if (!string.IsNullOrEmpty(source.borderColor) && !source.borderColor.StartsWith("#"))
                    nodeModel.BorderColor = "#" + source.borderColor;
                else
                    nodeModel.BorderColor = source.borderColor;
                if (!string.IsNullOrEmpty(source.contentColor) && !source.contentColor.StartsWith("#"))
                    nodeModel.ContentColor = "#" + source.contentColor;
                else
                    nodeModel.ContentColor = source.contentColor;
                if (!string.IsNullOrEmpty(source.textColor) && !source.textColor.StartsWith("#"))
                    nodeModel.TextColor = "#" + source.textColor;
                else
                    nodeModel.TextColor = source.textColor;
                nodeModel.Alignment = (MMTextAlignment)source.alignment;
                // imageUrl takes precedence over contentImageURL, while ToEntity writes only
                // contentImageURL.
                if (!string.IsNullOrEmpty(source.imageUrl)) {
                    nodeModel.ContentImageUrl = source.imageUrl;
                } else {
                    nodeModel.ContentImageUrl = source.contentImageURL;
                }
                // Only null is checked here; ToEntity writes the text "null" when FormulaModels is
                // null, and that deserializes back to null.
                if (source.formulaString != null) {
                    nodeModel.FormulaModels = JsonConvert.DeserializeObject<ObservableCollection<FormulaModel>>(source.formulaString);
                }
                
                return nodeModel;
            } catch (Exception ex) {
                var trackMsg = new TrackedMessage("ServerNodeModel to NodeModel 时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackMsg);
                throw ex;
            }
        }

        public static ServerNodeModel ToEntity(this NodeModel source) {
            if (source == null) {
                return null;
            }
            // Unlike ToModel, this direction has no try/catch, so exceptions reach the caller
            // without being published.
            ServerNodeModel serverNodeModel = new ServerNodeModel();
            serverNodeModel.identifier = source.Identifier;
            serverNodeModel.parentIdentifier = source.ParentIdentifier;
            serverNodeModel.mapIdentifier = source.MapIdentifier;
            serverNodeModel.nodeType = (int)source.NodeType;
            serverNodeModel.hideSubNode = source.HideSubNode;
            serverNodeModel.nodeString = source.NodeString;
            //避免相关集合为 null
            if (source.SubNodeIdentifiers == null) {
                source.SubNodeIdentifiers = new ObservableCollection<string>();
            }
            if (source.ContentMapIdentifiers == null) {
                source.ContentMapIdentifiers = new ObservableCollection<string>();
            }
            if (source.LeftNodeIDs == null) {
                source.LeftNodeIDs = new ObservableCollection<string>();
            }
            if (source.RightNodeIDs == null) {
                source.RightNodeIDs = new ObservableCollection<string>();
            }
            // LinkModels only gets a null replacement and no empty-entry removal, since it holds
            // objects rather than strings.
            if (source.LinkModels == null) {
                source.LinkModels = new ObservableCollection<LinkModel>();
            }
            // These removals change the caller's collections in place.
            RemoveEmptyString(source.SubNodeIdentifiers);
            RemoveEmptyString(source.ContentMapIdentifiers);
            RemoveEmptyString(source.LeftNodeIDs);
            RemoveEmptyString(source.RightNodeIDs);
            
            serverNodeModel.subNodeIdentifiers = JsonConvert.SerializeObject(source.SubNodeIdentifiers);
            serverNodeModel.contentMapIdentifiers = JsonConvert.SerializeObject(source.ContentMapIdentifiers);
            serverNodeModel.leftNodeIDs = JsonConvert.SerializeObject(source.LeftNodeIDs);
            serverNodeModel.rightNodeIDs = JsonConvert.SerializeObject(source.RightNodeIDs);
            serverNodeModel.link = JsonConvert.SerializeObject(source.LinkModels);

            //FontName: font["Name"], FontSize: font[size] ,FontStyle:font[style] 
            Dictionary<string, string> font = new Dictionary<string, string>();
            // The keys must match the ones ToModel reads, case included: "Name", "size", "style".
            font.Add("Name", source.FontName);
            font.Add("size", source.FontSize.ToString());
            font.Add("style", source.FontStyle.ToString());
            serverNodeModel.font = JsonConvert.SerializeObject(font);

            // Written as "w,h", e.g. (120,80) becomes "120,80", which StringToSize parses back.
            serverNodeModel.imageSize = SizeToString(source.ImageSize);
            serverNodeModel.alignment = (int)source.Alignment;
            serverNodeModel.contentImageURL = source.ContentImageUrl;
            // Replace strips every '#', not just the leading one; a null or empty color leaves the
            // server field unset.
            if (!string.IsNullOrEmpty(source.TextColor)) {
                serverNodeModel.textColor = source.TextColor.Replace("#", "");
            }
            if (!string.IsNullOrEmpty(source.ContentColor)) {
                serverNodeModel.contentColor = source.ContentColor.Replace("#", "");
            }
            if (!string.IsNullOrEmpty(source.BorderColor)) {
                serverNodeModel.borderColor = source.BorderColor.Replace("#", "");
            }
            // An empty dictionary leaves mutiContentWidth null, so ToModel skips it and the
            // property stays at its default.
            if (source.CustomContentWidth != null && source.CustomContentWidth.Any()) {
                serverNodeModel.mutiContentWidth = JsonConvert.SerializeObject(source.CustomContentWidth);
            }
            // Always serialized, so a null FormulaModels becomes the JSON text "null".
            serverNodeModel.formulaString = JsonConvert.SerializeObject(source.FormulaModels);
            return serverNodeModel;
        }

        /// <summary>
        /// List<nodeTable> 转 List<nodeModel>
        /// </summary>
        public static List<NodeModel> ToModelList(this List<ServerNodeModel> sourceList) {
            List<NodeModel> nodeModels = new List<NodeModel>();

            foreach (var item in sourceList) {
                NodeModel nodeModel = ToModel(item);
                if (nodeModel != null) {
                    nodeModels.Add(nodeModel);
                }
            }
            return nodeModels;
        }

        /// <summary>
        /// List<nodeModel> 转 List<nodeTable>
        /// </summary>
        public static List<ServerNodeModel> ToEntityList(this List<NodeModel> sourceList) {
            List<ServerNodeModel> serverNodeModels = new List<ServerNodeModel>();

            // Null items produce null entries in the result.
            foreach (var item in sourceList) {
                ServerNodeModel serverNodeModel = ToEntity(item);
                serverNodeModels.Add(serverNodeModel);
            }
            return serverNodeModels;
        }

        /// <summary>
        /// Removes every "" element in place; the loop runs over a copy because removing from a
        /// collection while enumerating it would throw.
        /// </summary>
        static void RemoveEmptyString(ObservableCollection<string> items) {
            if (items == null) {
                return;
            }
            if (items.Count == 0) {
                return;
            }
            // The Contains check avoids making a copy when there is nothing to remove.
            if (items.Contains("")) {
                var tempStr = new List<string>(items);
                foreach (var temp in tempStr) {
                    if (temp.Equals("")) {
                        // Remove deletes the first "" it finds, and each "" in the copy triggers
                        // one removal, so all of them go.
                        items.Remove(temp);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts plain "w,h" as well as "{Width=w, Height=h}", because the braces and labels are
        /// stripped before splitting on commas. For example, "{Width=120.5, Height=80}" becomes
        /// "120.5, 80", giving width 120 (the cast truncates) and height 80. Any part count other
        /// than two gives (0,0), and non-numeric parts throw into ToModel's catch.
        /// </summary>
        private static KeyValuePair<int, int> StringToSize(string sizeStr) {
            sizeStr = sizeStr.Replace("{", "").Replace("}", "").Replace("Width=", "").Replace("Height=", "");
            string[] sizes = Regex.Split(sizeStr, ",");
            int width = 0;
            int height = 0;
            if (sizes.Length == 2) {
                width = (int)Convert.ToDouble(sizes[0]);
                height = (int)Convert.ToDouble(sizes[1]);
            }
            return new KeyValuePair<int, int>(width, height);
        }

        /// <summary>
        /// Inverse of StringToSize: key is the width and value is the height.
        /// </summary>
        private static string SizeToString(KeyValuePair<int, int> size) {
            return size.Key.ToString() + "," + size.Value.ToString();
        }

        /// <summary>
        /// Only the first and last characters are checked, so something like "[abc]" still passes
        /// and then fails in deserialization. Anything else, such as "null" or a JSON object, is
        /// replaced by "[]", which yields an empty collection.
        /// </summary>
        private static string CheckAndCorrect(string source) {
            if(string.IsNullOrEmpty(source))
                return "[]";
            var head = source.Substring(0, 1);
            var foot = source.Substring(source.Length - 1, 1);
            if(head.Equals("[") && foot.Equals("]"))
                return source;
            else
                return "[]";
        }
    }
}
