/*
 * Stores node models and edits the node tree for one store, chosen by the DatabaseType given at
 * construction. Moves detach a node from its old parent, insert it by index into both the object
 * and identifier lists, then hand the map down the subtree before saving every touched node.
 * Copying builds on NodeModel.CopyInstance, then can swap in fresh identifiers and rebuild the id
 * lists from the object lists. Loading a map queries its nodes and links them into a tree by
 * identifier. The static helpers shrink images in steps of 80% until the PNG encoding is no larger
 * than OneMB.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Sync;
using DAL;
using Entity;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 节点数据仓储：保存、树内移动、复制、子图挂接、丢失节点找回与图片压缩
    /// </summary>
    public class NodeRepository
    {
        /// <summary>
        /// 1024 × 1024 bytes.
        /// </summary>
        internal const int OneMB = 1048576;

        private readonly DatabaseType _databaseType;

        public NodeRepository(DatabaseType databaseType)
        {
            _databaseType = databaseType;
        }

        public void SaveToDatabase(NodeModel nodeModel)
        {
            SaveToDatabase(new List<NodeModel> { nodeModel });
        }

        public void SaveToDatabase(List<NodeModel> list, bool fromCloud = false)
        {
            // ToList gives the change its own list, so later edits by the caller do not leak into
            // it.
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.InsertOrReplace, NodeModels = list.ToList(), FromCloud = fromCloud });
        }

        /// <summary>
        /// 保存节点及其全部后代
        /// </summary>
        public void SaveData(NodeModel nodeModel)
        {
            // The node and every descendant are written in one change.
            SaveToDatabase(nodeModel.GetAllNodes().ToList());
        }

        public void AddSubModel(NodeModel subModel, NodeIndex nodeIndex, NodeModel parentModel)
        {
            // This overload always saves.
            AddSubModel(subModel, nodeIndex, true, parentModel);
        }

        /// <summary>
        /// 把节点（连同子树）移到父节点下nodeIndex处（null时追加），needSave时保存原父节点、父节点和子树
        /// </summary>
        public void AddSubModel(NodeModel subModel, NodeIndex nodeIndex, bool needSave, NodeModel parentModel)
        {
            // Detaching first means that a move within the same parent counts the index after
            // removal. For example, with children [A, B, C], moving A to TotalIndex 2 gives [B, C]
            // and then [B, C, A].
            var oldParent = subModel.ParentNodeModel;
            if (oldParent != null)
            {
                Detach(subModel, oldParent);
            }
            // A null index, a negative index or one past the end appends. For example, Count 3
            // with TotalIndex 7 inserts at 3.
            int index = nodeIndex == null || nodeIndex.TotalIndex < 0 || nodeIndex.TotalIndex > parentModel.SubNodeModels.Count ? parentModel.SubNodeModels.Count : nodeIndex.TotalIndex;
            parentModel.SubNodeModels.Insert(index, subModel);
            // Math.Min keeps the insert valid if the identifier list is shorter than the object
            // list.
            parentModel.SubNodeIdentifiers.Insert(Math.Min(index, parentModel.SubNodeIdentifiers.Count), subModel.Identifier);
            // 根节点的子节点放到nodeIndex所指的那一边的第几个
            if (parentModel.ParentNodeModel == null && nodeIndex != null)
            {
                // Left wins when both side indexes are non-negative. Only the identifier lists are
                // updated here, not LeftNodeModels or RightNodeModels.
                if (nodeIndex.LeftIndex >= 0)
                {
                    parentModel.LeftNodeIDs.Insert(Math.Min(nodeIndex.LeftIndex, parentModel.LeftNodeIDs.Count), subModel.Identifier);
                }
                else if (nodeIndex.RightIndex >= 0)
                {
                    parentModel.RightNodeIDs.Insert(Math.Min(nodeIndex.RightIndex, parentModel.RightNodeIDs.Count), subModel.Identifier);
                }
            }
            subModel.ParentNodeModel = parentModel;
            subModel.ParentIdentifier = parentModel.Identifier;
            // Every node in the moved subtree takes the new parent's map, including nodes whose
            // own parent already had that map.
            foreach (var node in subModel.GetAllNodes())
            {
                node.MapModel = parentModel.MapModel;
                node.MapIdentifier = parentModel.MapIdentifier;
            }
            if (needSave)
            {
                // Saves the whole moved subtree, the new parent, and the old parent only when it
                // differs, since its child lists changed too.
                var changed = subModel.GetAllNodes().ToList();
                changed.Add(parentModel);
                if (oldParent != null && oldParent != parentModel)
                {
                    changed.Add(oldParent);
                }
                SaveToDatabase(changed);
            }
        }

        /// <summary>
        /// 在目标父节点下把节点移到nodeIndex处
        /// </summary>
        public void MoveToParentModel(NodeModel targetParentModel, NodeIndex nodeIndex, bool needSave, NodeModel nodeModel)
        {
            AddSubModel(nodeModel, nodeIndex, needSave, targetParentModel);
        }

        /// <summary>
        /// 把节点从父节点下取下并保存父节点
        /// </summary>
        public void RemoveSubModel(NodeModel subModel, NodeModel parentModel)
        {
            Detach(subModel, parentModel);
            SaveToDatabase(parentModel);
        }

        /// <summary>
        /// 取下节点并从存储中删除节点及其全部后代，保存父节点
        /// </summary>
        public void Delete(NodeModel parentModel, NodeModel nodeModel)
        {
            // The subtree is collected before detaching. A null parent deletes the nodes without
            // touching any parent.
            var nodes = nodeModel.GetAllNodes().ToList();
            if (parentModel != null)
            {
                RemoveSubModel(nodeModel, parentModel);
            }
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.Delete, NodeModels = nodes });
        }

        private static void Detach(NodeModel subModel, NodeModel parentModel)
        {
            // Removing an item that is not there does nothing, so detaching a node that sits on
            // neither side is harmless.
            parentModel.SubNodeModels.Remove(subModel);
            parentModel.SubNodeIdentifiers.Remove(subModel.Identifier);
            parentModel.LeftNodeIDs?.Remove(subModel.Identifier);
            parentModel.RightNodeIDs?.Remove(subModel.Identifier);
            parentModel.LeftNodeModels?.Remove(subModel);
            parentModel.RightNodeModels?.Remove(subModel);
            subModel.ParentNodeModel = null;
            subModel.ParentIdentifier = null;
        }

        /// <summary>
        /// 复制节点子树（无父节点）；withContentMap为false时复制品不挂子图，newIdentifier时全部换新id（图片节点记下原id以复用图片）
        /// </summary>
        public NodeModel CopyNodeModel(NodeModel nodeModel, bool withContentMap = true, bool newIdentifier = false)
        {
            // CopyInstance keeps every identifier. The loop below works only on the copy's own
            // collections, so the original is untouched.
            var copy = nodeModel.CopyInstance();
            foreach (var node in copy.GetAllNodes())
            {
                if (!withContentMap)
                {
                    node.ContentMapIdentifiers = new ObservableCollection<string>();
                    node.ContentMapModels = new ObservableCollection<MapModel>();
                }
                if (newIdentifier)
                {
                    // The first pass gives every node a new id. The second pass is still needed
                    // because the id lists and ParentIdentifier still hold the old ids.
                    NewIdentifier(node);
                }
            }
            if (newIdentifier)
            {
                foreach (var node in copy.GetAllNodes())
                {
                    // The id lists are rebuilt from the object lists, which already point at the
                    // copies. So the new ids line up, and the order follows SubNodeModels and the
                    // side lists.
                    node.SubNodeIdentifiers = new ObservableCollection<string>(node.SubNodeModels.Select(p => p.Identifier));
                    node.LeftNodeIDs = new ObservableCollection<string>((node.LeftNodeModels ?? new ObservableCollection<NodeModel>()).Select(p => p.Identifier));
                    node.RightNodeIDs = new ObservableCollection<string>((node.RightNodeModels ?? new ObservableCollection<NodeModel>()).Select(p => p.Identifier));
                    node.SubNodeModels.ToList().ForEach(p => p.ParentIdentifier = node.Identifier);
                }
            }
            // Clears the parent that MemberwiseClone carried over. MapModel still refers to the
            // source's map until the caller reassigns it.
            copy.ParentNodeModel = null;
            copy.ParentIdentifier = null;
            return copy;
        }

        /// <summary>
        /// 只复制节点自身（新id，无父无子）
        /// </summary>
        public NodeModel CopySelf(NodeModel nodeModel)
        {
            // The whole subtree is copied first and then dropped, so the cost grows with the size
            // of the source subtree.
            var copy = CopyNodeModel(nodeModel, true, true);
            copy.SubNodeModels.Clear();
            copy.SubNodeIdentifiers = new ObservableCollection<string>();
            copy.LeftNodeIDs = new ObservableCollection<string>();
            copy.RightNodeIDs = new ObservableCollection<string>();
            copy.LeftNodeModels = new ObservableCollection<NodeModel>();
            copy.RightNodeModels = new ObservableCollection<NodeModel>();
            return copy;
        }

        private static void NewIdentifier(NodeModel nodeModel)
        {
            // Only the first copy records its source, so a copy of a copy still points at the node
            // that owns the image file.
            if (nodeModel.NodeType == Enum.MMNodeType.Image && string.IsNullOrEmpty(nodeModel.SourceImageID))
            {
                nodeModel.SourceImageID = nodeModel.Identifier;
            }
            nodeModel.Identifier = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 让子树中每个节点的父节点、导图与子节点id同它所在的位置一致
        /// </summary>
        public void ValidateChildModel(NodeModel nodeModel)
        {
            // Recursion fixes every level. The left and right lists are not rebuilt, so they can
            // still name ids that are no longer children.
            nodeModel.SubNodeIdentifiers = new ObservableCollection<string>(nodeModel.SubNodeModels.Select(p => p.Identifier));
            foreach (var subModel in nodeModel.SubNodeModels)
            {
                subModel.ParentNodeModel = nodeModel;
                subModel.ParentIdentifier = nodeModel.Identifier;
                subModel.MapModel = nodeModel.MapModel;
                subModel.MapIdentifier = nodeModel.MapIdentifier;
                ValidateChildModel(subModel);
            }
        }

        /// <summary>
        /// 把导图作为子图挂到节点上并保存节点
        /// </summary>
        public void AddContentMapModel(MapModel mapModel, NodeModel nodeModel)
        {
            // Both checks stop duplicates, so hanging the same map twice is harmless.
            if (!nodeModel.ContentMapModels.Contains(mapModel))
            {
                nodeModel.ContentMapModels.Add(mapModel);
            }
            if (!nodeModel.ContentMapIdentifiers.Contains(mapModel.Identifier))
            {
                nodeModel.ContentMapIdentifiers.Add(mapModel.Identifier);
            }
            mapModel.SourceNodeModel = nodeModel;
            SaveToDatabase(nodeModel);
        }

        /// <summary>
        /// 从节点上取下子图并保存节点
        /// </summary>
        public void RemoveContentMapModel(MapModel mapModel, NodeModel nodeModel)
        {
            nodeModel.ContentMapModels.Remove(mapModel);
            nodeModel.ContentMapIdentifiers.Remove(mapModel.Identifier);
            // The back-link is cleared only when this node owns it, so another node that holds the
            // map keeps its link.
            if (mapModel.SourceNodeModel == nodeModel)
            {
                mapModel.SourceNodeModel = null;
            }
            SaveToDatabase(nodeModel);
        }

        /// <summary>
        /// 记下节点在某布局下的自定义内容宽度
        /// </summary>
        public void AddCustomContentWidth(string layout, int width, NodeModel nodeModel)
        {
            if (nodeModel.CustomContentWidth == null)
            {
                nodeModel.CustomContentWidth = new Dictionary<string, int>();
            }
            // The indexer adds a new entry or overwrites an existing one. Nothing is saved here.
            nodeModel.CustomContentWidth[layout] = width;
        }

        /// <summary>
        /// 节点及其后代上挂的全部子图
        /// </summary>
        public List<MapModel> GetAllChildMapModels(NodeModel nodeModel)
        {
            // Sub-maps hung on several nodes appear once for each node.
            return nodeModel.GetAllNodes().SelectMany(p => p.ContentMapModels).ToList();
        }

        /// <summary>
        /// 从存储读出导图的全部节点，连成树并挂到导图上（根节点、子图）
        /// </summary>
        public List<NodeModel> GetNodeModelsByMap(MapModel mapModel)
        {
            var nodes = SQLiteHelper.Query<NodeTable>(SQLiteHelper.StoreName(_databaseType), "WHERE mapIdentifier = @p0", mapModel.Identifier).ToModelList();
            // When identifiers repeat, the first loaded node wins.
            var nodeById = nodes.GroupBy(p => p.Identifier).ToDictionary(p => p.Key, p => p.First());
            // Identifiers that have no loaded node are skipped silently.
            Func<IEnumerable<string>, ObservableCollection<NodeModel>> find = ids => new ObservableCollection<NodeModel>(ids.Where(nodeById.ContainsKey).Select(id => nodeById[id]));
            foreach (var node in nodes)
            {
                node.MapModel = mapModel;
                node.SubNodeModels = find(node.SubNodeIdentifiers);
                node.LeftNodeModels = find(node.LeftNodeIDs);
                node.RightNodeModels = find(node.RightNodeIDs);
                node.SubNodeModels.ToList().ForEach(p => p.ParentNodeModel = node);
                // Only maps already in mapModel.ChildFileModels can be linked, so child maps must
                // be loaded before this is called.
                node.ContentMapModels = new ObservableCollection<MapModel>(mapModel.ChildFileModels.Where(p => node.ContentMapIdentifiers.Contains(p.Identifier)));
                node.ContentMapModels.ToList().ForEach(p => p.SourceNodeModel = node);
            }
            NodeModel root;
            // If the root identifier is missing or not found, RootNodeModel keeps its previous
            // value.
            if (mapModel.RootNodeIdentifier != null && nodeById.TryGetValue(mapModel.RootNodeIdentifier, out root))
            {
                mapModel.RootNodeModel = root;
            }
            return nodes;
        }

        /// <summary>
        /// 找回存储中以该节点为父、却不在其子节点列表里的节点，找到时挂回，存储存好后回调true
        /// </summary>
        public void FindLostNodeById(string identifier, Action<bool> callBack)
        {
            string store = SQLiteHelper.StoreName(_databaseType);
            var node = SQLiteHelper.Query<NodeTable>(store, "WHERE identifier = @p0", identifier).FirstOrDefault().ToModel();
            // A child counts as lost when its stored parentIdentifier names this node but this
            // node's SubNodeIdentifiers does not list it.
            var lostNodes = node == null ? new List<NodeModel>() : SQLiteHelper.Query<NodeTable>(store, "WHERE parentIdentifier = @p0", identifier).ToModelList()
                .FindAll(p => !node.SubNodeIdentifiers.Contains(p.Identifier));
            if (lostNodes.Count > 0)
            {
                foreach (var lostNode in lostNodes)
                {
                    // Found nodes are appended at the end of the child list and moved into the
                    // parent's map.
                    node.SubNodeIdentifiers.Add(lostNode.Identifier);
                    lostNode.MapIdentifier = node.MapIdentifier;
                }
                // The parent is saved with the found nodes, because its child list changed.
                lostNodes.Add(node);
                // 调用方在回调中从存储读回找回的节点，所以本地存储的写入不等开始的批处理结束，立即写入
                if (_databaseType == DatabaseType.Local)
                {
                    DataInstanceManager.GetInstance().UserEdit2Backup(new List<DataInfo> { new DataInfo { DataType = DataInfoType.InsertOrReplace, NodeModels = lostNodes } }, ok => callBack?.Invoke(ok));
                    return;
                }
                // Other stores save inside a data transaction and report its result to the
                // callback.
                DataInstanceManager.DataTransactionChangeAction(() => SaveToDatabase(lostNodes), ok => callBack?.Invoke(ok));
                return;
            }
            // Reports false when the node is missing or nothing was lost.
            callBack?.Invoke(false);
        }

        public static byte[] ReadFileToByte(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// 大于1MB的图片按比例缩小，直到PNG编码后不大于1MB
        /// </summary>
        public static byte[] CompressBytesToLessThanOneMB(byte[] imageBytes)
        {
            // Images at or under 1 MB come back untouched. Larger ones always come back
            // PNG-encoded.
            if (imageBytes.Length <= OneMB)
            {
                return imageBytes;
            }
            using (var stream = new MemoryStream(imageBytes))
            using (var bitmap = new Bitmap(stream))
            {
                return ImageToPngBytes(CompressBitmapToLessThanOneMB(bitmap));
            }
        }

        public static System.Drawing.Image CompressBitmapToLessThanOneMB(Bitmap bitmap)
        {
            System.Drawing.Image image = bitmap;
            // Each pass re-encodes the image to measure it. For example, 4000×3000 becomes
            // 3200×2400 and then 2560×1920 until the PNG fits.
            while (ImageToPngBytes(image).Length > OneMB)
            {
                // The int cast truncates, so sizes round down at each step.
                image = new Bitmap(image, (int)(image.Width * 0.8), (int)(image.Height * 0.8));
            }
            return image;
        }

        private static byte[] ImageToPngBytes(System.Drawing.Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static byte[] CompressBitmapSourceToLessThanOneMB(BitmapSource bitmapSource)
        {
            while (true)
            {
                // A new encoder is made each pass, because a BitmapEncoder can only save once.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    if (stream.Length <= OneMB)
                    {
                        return stream.ToArray();
                    }
                }
                // Each pass scales the previous result, so after n passes the size is 0.8ⁿ of the
                // original.
                bitmapSource = new TransformedBitmap(bitmapSource, new ScaleTransform(0.8, 0.8));
            }
        }
    }
}
