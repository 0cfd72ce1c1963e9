/*
 * Keeps a WinForms TreeView in step with a tree of MapModel folders and maps, while two
 * dictionaries keyed by map Identifier cache each model's TreeNode and the model itself. A
 * subclass builds a node with CreateNewNode, registers it with AddNodeToTable and AddMap, then
 * attaches it with AddNodeToTreeView. That last call finds a parent only through the node table,
 * so parents must be registered before their children. Lookups, selection, renaming and drag
 * checks go through the node table or the TreeNode.Tag, and RemoveNode drops cache entries without
 * touching the visible tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Business.BusinessModel;
using Business.Enum;

namespace MindNetCommon.Helper
{
    public abstract class BaseTreeViewMgr
    {
        //节点之间的暂时缓存
        private Dictionary<string, TreeNode> _nodesTable;

        //用来存储Page的本地缓存
        private Dictionary<string, MapModel> _mapTable;


        //目标 TreeView
        public TreeView TargetTreeView { get; private set; }


        //默认的 节点数据（ 也就是 目录model ）的 文字字体
        public Font DefNormalNodeFont = new Font("微软雅黑", 9, FontStyle.Regular);

        //默认的 目录 的文字字体
        public Font DefFolderNodeFont = new Font("微软雅黑", 9, FontStyle.Regular);

        //非叶子节点的 图片下标
        public int NormalTreeViewNodeImageIndex = 0;

        // 文件夹类型 图片下标
        public int FolderTreeViewNodeImageIndex = 1;

        // 点击后 图片下标
        public int NormalTreeViewNodeClickImageIndex = 2;


        protected BaseTreeViewMgr(TreeView treeView)
        {
            this.TargetTreeView = treeView;
            this._nodesTable = new Dictionary<string, TreeNode>();
            this._mapTable = new Dictionary<string, MapModel>();
        }

        /// <summary>
        /// 清空所有的Nodes及对应的Pages
        /// </summary>
        public void Clear()
        {
            // Fresh dictionaries replace the old ones, so no cached id can still resolve to a node
            // that has just been removed from the view.
            TargetTreeView.Nodes.Clear();
            this._nodesTable = new Dictionary<string, TreeNode>();
            this._mapTable = new Dictionary<string, MapModel>();
        }

        /// <summary>
        /// 创建一个排除 Page 属性外的TreeNode 对象
        /// </summary>
        /// <param name="mapModel"></param>
        /// <returns></returns>
        protected TreeNode CreateNewNode(MapModel mapModel)
        {
            // A null model yields a null node, which AddNodeToTable and AddNodeToTreeView both
            // ignore.
            if (mapModel == null)
            {
                return null;
            }

            TreeNode newNode = new TreeNode(mapModel.Name);
            // The model is stored in Tag; GetMapModel(TreeNode) and IsFolderNode read it back from
            // there.
            newNode.Tag = mapModel;

            // Folders show the same image when selected, while normal maps switch to the click
            // image on selection. Any other FileType keeps the TreeView's default images and font.
            if (mapModel.FileType == MMMapType.Group)
            {
               
                newNode.ImageIndex = FolderTreeViewNodeImageIndex;
                newNode.SelectedImageIndex = FolderTreeViewNodeImageIndex;
                newNode.NodeFont = DefFolderNodeFont;
            }
            else if (mapModel.FileType == MMMapType.Item)
            {
                newNode.ImageIndex = NormalTreeViewNodeImageIndex;
                newNode.SelectedImageIndex = NormalTreeViewNodeClickImageIndex;
                newNode.NodeFont = DefNormalNodeFont;
            }

            return newNode;
        }

        /// <summary>
        /// 添加节点到哈希表
        /// </summary>
        /// <param name="mapId"></param>
        /// <param name="node"></param>
        public void AddNodeToTable(string mapId, TreeNode node)
        {
            if (node == null)
            {
                return;
            }

            // Registering an id that is already present replaces the earlier node, so the last
            // registration wins.
            if (!this._nodesTable.ContainsKey(mapId))
            {
                this._nodesTable.Add(mapId, node);
            }
            else
            {
                this._nodesTable[mapId] = node;
            }
        }

        /// <summary>
        /// 添加Map到对应Table
        /// </summary>
        /// <param name="map"></param>
        protected void AddMap(MapModel map)
        {
            if (map == null)
            {
                return;
            }

            // A repeated Identifier replaces the cached model, so the last one added wins.
            if (!this._mapTable.ContainsKey(map.Identifier))
            {
                this._mapTable.Add(map.Identifier, map);
            }
            else
            {
                this._mapTable[map.Identifier] = map;
            }
        }

        /// <summary>
        /// 只添加进本身识别的节点，不匹配父节点中也有同样的节点
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="node"></param>
        protected void AddNodeToTreeView(MapModel mapModel, TreeNode node)
        {
            if (TargetTreeView == null)
            {
                return;
            }
            if (mapModel == null)
            {
                return;
            }
            if (node == null)
            {
                return;
            }
            // A model with no ParentFileModel becomes a root node. Otherwise the parent is looked
            // up by its Identifier in the node table, and if that parent was never registered the
            // node is silently left out of the tree.
            if(mapModel.ParentFileModel == null)
            {
                this.TargetTreeView.Nodes.Add(node);
            }
            else
            {
                MapModel parentMapModel = mapModel.ParentFileModel;
                string parentMapModelId = parentMapModel.Identifier;
                TreeNode parentNode = this.GetTreeNode(parentMapModelId);
                if(parentNode == null)
                {
                    return;
                }
                parentNode.Nodes.Add(node);
            }
            
            
        }
        

        /// <summary>
        /// 通过MapId，删除树林上的一个节点
        /// </summary>
        /// <param name="pageId"></param>
        public void RemoveNode(string pageId)
        {
            //树上的节点删除
            if (this._nodesTable.ContainsKey(pageId))
            {
                // Only the two caches change here. The TreeNode stays in the TreeView, so taking
                // it off screen also needs a removal from its Nodes collection.
                this._nodesTable.Remove(pageId);
            }

            //MM本地缓存中，该节点对应的Page删除
            if (this._mapTable.ContainsKey(pageId))
            {
                this._mapTable.Remove(pageId);
            }
        }

        /// <summary>
        /// 通过node，删除树林上的一个节点
        /// </summary>
        /// <param name="node"></param>
        public void RemoveNode(TreeNode node)
        {
            // Finds the id by comparing node references across the whole table. The return right
            // after RemoveNode is needed because that call modifies the dictionary being
            // enumerated, and continuing the loop would throw InvalidOperationException.
            foreach (var item in this._nodesTable.Keys)
            {
                if (node == _nodesTable[item])
                {
                    this.RemoveNode(item);
                    return;
                }
            }
        }
        /// <summary>
        /// 更新本地MapTable中对应MapModel的名称
        /// </summary>
        /// <param name="mapModel"></param>
        public void UpdateNodeText(MapModel mapModel)
        {
            // Only the visible TreeNode text is updated from the given model; _mapTable is not
            // touched.
            TreeNode node = this.GetTreeNode(mapModel.Identifier);
            if (node == null)
            {
                return;
            }
            node.Text = mapModel.Name;
        }

        /// <summary>
        /// 根据 MapModel 的ID 来 查找相应的MapModel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public MapModel GetMapModel(string id)
        {
            // Scans the keys with Equals instead of indexing. The result is the same, except that
            // a null id returns null here where a dictionary lookup would throw.
            foreach (var mapId in _mapTable.Keys)
            {
                if (mapId.Equals(id))
                {
                    return _mapTable[mapId];
                }
            }
            return null;
        }

        /// <summary>
        /// 通过node得到MapModel
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public MapModel GetMapModel(TreeNode node)
        {
            if (node == null)
            {
                return null;
            }
            // A Tag that is null or not a MapModel gives null.
            if (node.Tag != null && node.Tag is MapModel)
            {
                return node.Tag as MapModel;
            }
            return null;
        }

        /// <summary>
        /// 从 节点 哈希表 获得 tranNode 对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TreeNode GetTreeNode(string id)
        {
            // A null id throws ArgumentNullException from ContainsKey; an unknown id gives null.
            if (_nodesTable.ContainsKey(id))
            {
                return _nodesTable[id];
            }
            return null;
        }

        /// <summary>
        /// 获得当前选中的节点
        /// </summary>
        /// <returns></returns>
        public System.Windows.Forms.TreeNode GetCurrSelectNode()
        {
            return TargetTreeView.SelectedNode;
        }

        /// <summary>
        /// 获得所有的 MapModel
        /// </summary>
        /// <returns></returns>
        public List<MapModel> GetAllMapModels()
        {
            return _mapTable.Values.ToList();
        }

        /// <summary>
        /// 设置选中节点
        /// </summary>
        /// <param name="mapId"></param>
        public void SetSelectNode(string mapId)
        {
            // An id with no registered node sets SelectedNode to null, which clears the current
            // selection. Only a null or empty id leaves the selection unchanged.
            if (string.IsNullOrEmpty(mapId))
            {
                return;
            }

            TargetTreeView.SelectedNode = GetTreeNode(mapId);
        }


        /// <summary>
        /// 是否是 文件夹类型的 Node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public bool IsFolderNode(TreeNode node)
        {
            MapModel mapModel = GetMapModel(node);

            if (mapModel == null)
            {
                return false;
            }

            if (mapModel.FileType == MMMapType.Group)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// 鼠标拖动时候的处理
        /// </summary>
        /// <param name="dragNode"></param>
        /// <param name="targetNode"></param>
        /// <returns></returns>
        public bool CanDrag(TreeNode dragNode, TreeNode targetNode)
        {
            // Dropping a node onto itself or onto any of its descendants is refused, because that
            // would move a node under its own subtree. For example, with A containing B containing
            // C, CanDrag(A, C) is false while CanDrag(C, A) is true.
            if (dragNode == targetNode)
            {
                return false;
            }
            else if (isContains(dragNode, targetNode))
            {
                return false;
            }
            return true;
        }

        private bool isContains(TreeNode dragNode, TreeNode targetNode)
        {

            // Depth-first search of dragNode's subtree: direct children are checked first, then
            // each child's subtree is searched in turn.
            if (dragNode.Nodes.Contains(targetNode))
            {
                return true;
            }
            foreach (TreeNode node in dragNode.Nodes)
            {
                if (isContains(node, targetNode))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 根据 MapModel 的ID 来 查找相应的MapModel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool IsContainMapModel(string id)
        {
            return this._mapTable.ContainsKey(id);
        }

        /// <summary>
        /// 根据 MapModel 的 来 查找相应的MapModel
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        protected bool IsContainMapModel(MapModel model)
        {
            // A null model counts as not contained.
            if (model == null)
            {
                return false;
            }
            return IsContainMapModel(model.Identifier);
        }
    }
}
