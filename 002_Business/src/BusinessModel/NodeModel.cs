/*
 * Models one mind-map node whose properties raise PropertyChanged through SetValue, and only when
 * a value really changes. Nodes form a tree through ParentNodeModel and SubNodeModels. Identifier
 * lists such as SubNodeIdentifiers, LeftNodeIDs and RightNodeIDs stand beside the object lists and
 * keep the same child order for storage. The MapModel setter pushes the map down the subtree.
 * GetAllNodes gives a parent-first list that child counting, image saving and label conversion all
 * walk. CopyInstance deep-copies a subtree, keeping identifiers and rewiring parent and side lists
 * to the copied children.
 */
using Business.BusinessModel.Model;
using Business.Enum;
using Business.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Business.BusinessModel
{
    /// <summary>
    /// 导图上的一个节点：MapModel的同级模型，节点通过ParentNodeModel与SubNodeModels连成树
    /// </summary>
    public class NodeModel : INotifyPropertyChanged
    {
        #region 属性
        /// <summary>
        /// The constructor gives each new instance a fresh Guid string here, so only copies made
        /// with CopyInstance share an identifier with another node.
        /// </summary>
        private string identifier;
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string Identifier { get => identifier; set => SetValue(ref identifier, value, "Identifier"); }

        private string sourceIdentifier;
        /// <summary>
        /// 来源标识，解决冲突时使用
        /// </summary>
        public string SourceIdentifier { get => sourceIdentifier; set => SetValue(ref sourceIdentifier, value, "SourceIdentifier"); }

        private string parentIdentifier;
        /// <summary>
        /// 父节点标识
        /// </summary>
        public string ParentIdentifier { get => parentIdentifier; set => SetValue(ref parentIdentifier, value, "ParentIdentifier"); }

        private string mapIdentifier;
        /// <summary>
        /// 所属导图标识
        /// </summary>
        public string MapIdentifier { get => mapIdentifier; set => SetValue(ref mapIdentifier, value, "MapIdentifier"); }

        private MMNodeType nodeType;
        /// <summary>
        /// 节点类型
        /// </summary>
        public MMNodeType NodeType { get => nodeType; set => SetValue(ref nodeType, value, "NodeType"); }

        /// <summary>
        /// ConvertAllLabelToNormalNode writes this, and RollBackLabelToNormalNodeConvert reads it
        /// to pick which Normal nodes go back to Label; the rollback does not clear it.
        /// </summary>
        private MMNodeType oldNodeType;
        /// <summary>
        /// 标注节点转换成普通节点之前的类型
        /// </summary>
        public MMNodeType OldNodeType { get => oldNodeType; set => SetValue(ref oldNodeType, value, "OldNodeType"); }

        private bool hideSubNode;
        /// <summary>
        /// 子节点是否折叠
        /// </summary>
        public bool HideSubNode { get => hideSubNode; set => SetValue(ref hideSubNode, value, "HideSubNode"); }

        private string nodeString;
        /// <summary>
        /// 节点文字
        /// </summary>
        public string NodeString { get => nodeString; set => SetValue(ref nodeString, value, "NodeString"); }

        /// <summary>
        /// Repository code keeps this list parallel to SubNodeModels, and AddSubModel inserts into
        /// both at the same index.
        /// </summary>
        private ObservableCollection<string> subNodeIdentifiers;
        /// <summary>
        /// 子节点标识，顺序即子节点顺序
        /// </summary>
        public ObservableCollection<string> SubNodeIdentifiers { get => subNodeIdentifiers; set => SetValue(ref subNodeIdentifiers, value, "SubNodeIdentifiers"); }

        private ObservableCollection<string> contentMapIdentifiers;
        /// <summary>
        /// 挂在节点上的子图标识
        /// </summary>
        public ObservableCollection<string> ContentMapIdentifiers { get => contentMapIdentifiers; set => SetValue(ref contentMapIdentifiers, value, "ContentMapIdentifiers"); }

        private ObservableCollection<string> leftNodeIDs;
        /// <summary>
        /// 经典布局中排在左侧的子节点标识
        /// </summary>
        public ObservableCollection<string> LeftNodeIDs { get => leftNodeIDs; set => SetValue(ref leftNodeIDs, value, "LeftNodeIDs"); }

        private ObservableCollection<string> rightNodeIDs;
        /// <summary>
        /// 经典布局中排在右侧的子节点标识
        /// </summary>
        public ObservableCollection<string> RightNodeIDs { get => rightNodeIDs; set => SetValue(ref rightNodeIDs, value, "RightNodeIDs"); }

        private ObservableCollection<NodeModel> subNodeModels;
        /// <summary>
        /// 子节点
        /// </summary>
        public ObservableCollection<NodeModel> SubNodeModels { get => subNodeModels; set => SetValue(ref subNodeModels, value, "SubNodeModels"); }

        private ObservableCollection<NodeModel> leftNodeModels;
        /// <summary>
        /// The object counterparts of LeftNodeIDs and RightNodeIDs; CopyInstance rebuilds both so
        /// they point at the copied children rather than the originals.
        /// </summary>
        public ObservableCollection<NodeModel> LeftNodeModels { get => leftNodeModels; set => SetValue(ref leftNodeModels, value, "LeftNodeModels"); }

        private ObservableCollection<NodeModel> rightNodeModels;
        public ObservableCollection<NodeModel> RightNodeModels { get => rightNodeModels; set => SetValue(ref rightNodeModels, value, "RightNodeModels"); }

        private ObservableCollection<MapModel> contentMapModels;
        /// <summary>
        /// 挂在节点上的子图
        /// </summary>
        public ObservableCollection<MapModel> ContentMapModels { get => contentMapModels; set => SetValue(ref contentMapModels, value, "ContentMapModels"); }

        private NodeModel parentNodeModel;
        /// <summary>
        /// 父节点
        /// </summary>
        public NodeModel ParentNodeModel { get => parentNodeModel; set => SetValue(ref parentNodeModel, value, "ParentNodeModel"); }

        private MapModel mapModel;
        /// <summary>
        /// 所属导图；像MapModel.WorkSpaceModel一样向下传给所有子节点，所以只给根节点赋值即可
        /// </summary>
        public MapModel MapModel
        {
            get => mapModel;
            set
            {
                // Assigning the map a node already has does nothing, so it does not walk the
                // subtree and raises no event.
                if (mapModel != value)
                {
                    mapModel = value;
                    if (SubNodeModels != null)
                    {
                        foreach (NodeModel item in SubNodeModels)
                        {
                            // The child's own setter recurses further down. A child that already
                            // holds this map stops the walk there, so its descendants keep
                            // whatever map they had.
                            item.MapModel = value;
                        }
                    }
                    // Raised only after the whole subtree below has been updated, so a listener
                    // sees a consistent subtree.
                    OnPropertyChanged("MapModel");
                }
            }
        }

        private ObservableCollection<LinkModel> linkModels;
        /// <summary>
        /// 文字中的链接
        /// </summary>
        public ObservableCollection<LinkModel> LinkModels { get => linkModels; set => SetValue(ref linkModels, value, "LinkModels"); }

        private ObservableCollection<FormulaModel> formulaModels;
        /// <summary>
        /// 文字中的公式
        /// </summary>
        public ObservableCollection<FormulaModel> FormulaModels { get => formulaModels; set => SetValue(ref formulaModels, value, "FormulaModels"); }

        private string fontName;
        public string FontName { get => fontName; set => SetValue(ref fontName, value, "FontName"); }

        private int fontSize;
        public int FontSize { get => fontSize; set => SetValue(ref fontSize, value, "FontSize"); }

        private int fontStyle;
        /// <summary>
        /// NodeFontStyle 的位组合
        /// </summary>
        public int FontStyle { get => fontStyle; set => SetValue(ref fontStyle, value, "FontStyle"); }

        private string textColor;
        /// <summary>
        /// 颜色均为"#RRGGBB"
        /// </summary>
        public string TextColor { get => textColor; set => SetValue(ref textColor, value, "TextColor"); }

        private string borderColor;
        public string BorderColor { get => borderColor; set => SetValue(ref borderColor, value, "BorderColor"); }

        private string contentColor;
        public string ContentColor { get => contentColor; set => SetValue(ref contentColor, value, "ContentColor"); }

        private MMTextAlignment alignment;
        public MMTextAlignment Alignment { get => alignment; set => SetValue(ref alignment, value, "Alignment"); }

        private KeyValuePair<int, int> imageSize;
        /// <summary>
        /// 图片大小 Key:宽 Value:高
        /// </summary>
        public KeyValuePair<int, int> ImageSize { get => imageSize; set => SetValue(ref imageSize, value, "ImageSize"); }

        private KeyValuePair<int, int> nodeSize;
        public KeyValuePair<int, int> NodeSize { get => nodeSize; set => SetValue(ref nodeSize, value, "NodeSize"); }

        private KeyValuePair<int, int> nodeLocation;
        public KeyValuePair<int, int> NodeLocation { get => nodeLocation; set => SetValue(ref nodeLocation, value, "NodeLocation"); }

        /// <summary>
        /// 各布局下用户调整的宽度（布局名 -> 宽度），CustomContentWidth 的存储
        /// </summary>
        public Dictionary<string, int> customContentWidth;
        /// <summary>
        /// AddCustomContentWidth keys this by layout name. Replacing the whole dictionary raises
        /// PropertyChanged, but adding or overwriting entries in place does not.
        /// </summary>
        public Dictionary<string, int> CustomContentWidth { get => customContentWidth; set => SetValue(ref customContentWidth, value, "CustomContentWidth"); }

        private string contentImageUrl;
        /// <summary>
        /// 图片在云端的地址
        /// </summary>
        public string ContentImageUrl { get => contentImageUrl; set => SetValue(ref contentImageUrl, value, "ContentImageUrl"); }

        private byte[] contentImage;
        /// <summary>
        /// SetValue compares byte arrays by reference, so assigning a new array with the same bytes
        /// still counts as a change. SaveCopyImage writes these bytes to a .png file.
        /// </summary>
        public byte[] ContentImage { get => contentImage; set => SetValue(ref contentImage, value, "ContentImage"); }

        private string sourceImageID;
        /// <summary>
        /// 复制来的图片节点：本地图片文件所属节点的标识
        /// </summary>
        public string SourceImageID { get => sourceImageID; set => SetValue(ref sourceImageID, value, "SourceImageID"); }

        private bool nodeImageUploaded;
        /// <summary>
        /// 图片是否已经上传
        /// </summary>
        public bool NodeImageUploaded { get => nodeImageUploaded; set => SetValue(ref nodeImageUploaded, value, "NodeImageUploaded"); }

        /// <summary>
        /// 编辑器选中的起止位置
        /// </summary>
        public int SelectLocationStart { get; set; }
        /// <summary>
        /// Unlike the properties above, these two raise no PropertyChanged; CopyInstance carries
        /// their values over through MemberwiseClone.
        /// </summary>
        public int SelectLocationEnd { get; set; }
        #endregion

        /// <summary>
        /// 属性改变事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each collection starts empty so callers can add items without null checks. Setting them
        /// through the properties fires PropertyChanged, but no handler can be attached yet.
        /// </summary>
        public NodeModel()
        {
            Identifier = Guid.NewGuid().ToString();
            SubNodeIdentifiers = new ObservableCollection<string>();
            ContentMapIdentifiers = new ObservableCollection<string>();
            LeftNodeIDs = new ObservableCollection<string>();
            RightNodeIDs = new ObservableCollection<string>();
            SubNodeModels = new ObservableCollection<NodeModel>();
            LeftNodeModels = new ObservableCollection<NodeModel>();
            RightNodeModels = new ObservableCollection<NodeModel>();
            ContentMapModels = new ObservableCollection<MapModel>();
            LinkModels = new ObservableCollection<LinkModel>();
            FormulaModels = new ObservableCollection<FormulaModel>();
            CustomContentWidth = new Dictionary<string, int>();
        }

        /// <summary>
        /// Raises two separate notifications, FontName first and then FontSize, each only if that
        /// value changed.
        /// </summary>
        public void SetFont(string fontName, int fontSize)
        {
            FontName = fontName;
            FontSize = fontSize;
        }

        /// <summary>
        /// 自身及所有子孙节点，父节点在前
        /// </summary>
        public ObservableCollection<NodeModel> GetAllNodes()
        {
            // The order is parent first, then each child's subtree in SubNodeModels order. For
            // example, root A with children B (which has child C) and D yields A, B, C, D.
            var nodes = new ObservableCollection<NodeModel> { this };
            if (SubNodeModels != null)
            {
                foreach (var item in SubNodeModels)
                {
                    // Each level builds its own collection and its parent copies it in, so a node
                    // at depth d is copied d times on the way up.
                    foreach (var node in item.GetAllNodes())
                    {
                        nodes.Add(node);
                    }
                }
            }
            return nodes;
        }

        /// <summary>
        /// 子孙节点数，不含自身
        /// </summary>
        public int GetChildsCount()
        {
            // For example, A with children B and C gives 3 - 1 = 2. A leaf gives 0.
            return GetAllNodes().Count - 1;
        }

        /// <summary>
        /// 深拷贝整棵子树，标识不变（与MapModel.CopyInstance一致）；子节点指向新的父节点，
        /// 左右子节点列表指向拷贝出的子节点，导图由调用者重新赋值
        /// </summary>
        public NodeModel CopyInstance()
        {
            // The clone copies every field shallowly. The copy starts out sharing parentNodeModel,
            // mapModel, the contentImage array and every collection with the original until the
            // lines below replace them.
            var copy = (NodeModel)MemberwiseClone();
            // Without this, handlers subscribed to the original would also receive the copy's
            // notifications.
            copy.PropertyChanged = null;
            // Backing fields are assigned directly, so no PropertyChanged fires on the copy while
            // it is being built.
            copy.subNodeIdentifiers = CopyList(SubNodeIdentifiers);
            copy.contentMapIdentifiers = CopyList(ContentMapIdentifiers);
            copy.leftNodeIDs = CopyList(LeftNodeIDs);
            copy.rightNodeIDs = CopyList(RightNodeIDs);
            // The map and formula lists are new, but they hold the same MapModel and FormulaModel
            // instances. Links, by contrast, are copied item by item through CopyedLinkModel.
            copy.contentMapModels = CopyList(ContentMapModels);
            copy.formulaModels = CopyList(FormulaModels);
            copy.linkModels = LinkModels == null ? null : new ObservableCollection<LinkModel>(LinkModels.Select(s => s.CopyedLinkModel()));
            copy.customContentWidth = customContentWidth == null ? null : new Dictionary<string, int>(customContentWidth);
            if (SubNodeModels != null)
            {
                copy.subNodeModels = new ObservableCollection<NodeModel>();
                foreach (var item in SubNodeModels)
                {
                    var subCopy = item.CopyInstance();
                    // Only copied children are re-parented. The root copy keeps the original's
                    // parentNodeModel, and every copy keeps the original mapModel until the caller
                    // changes them.
                    subCopy.parentNodeModel = copy;
                    copy.subNodeModels.Add(subCopy);
                }
            }
            // This must run after copy.subNodeModels is filled, because CopySides looks children
            // up by their index in it.
            copy.leftNodeModels = CopySides(LeftNodeModels, copy.subNodeModels);
            copy.rightNodeModels = CopySides(RightNodeModels, copy.subNodeModels);
            return copy;
        }

        /// <summary>
        /// 把拷贝出的图片节点的图片（ContentImage）写成本地图片文件，已有文件的不写
        /// </summary>
        public void SaveCopyImage()
        {
            foreach (var node in GetAllNodes())
            {
                // A non-empty path from GetImageNodeResFile counts as an existing file, so that
                // node is skipped. Nodes with no image bytes are skipped too.
                if (node.NodeType == MMNodeType.Image && node.ContentImage != null && node.ContentImage.Length > 0
                    && string.IsNullOrEmpty(LocalConfigHelper.GetImageNodeResFile(node.Identifier)))
                {
                    string folder = Path.Combine(LocalConfigHelper.GetRootFolder(), "Images");
                    Directory.CreateDirectory(folder);
                    // The file is named after the node's identifier with a .png extension,
                    // whatever format the bytes are in, and an existing file with that name is
                    // overwritten.
                    File.WriteAllBytes(Path.Combine(folder, node.Identifier + ".png"), node.ContentImage);
                }
            }
        }

        /// <summary>
        /// 把子树中所有标注节点转换成普通节点，返回被修改的节点
        /// </summary>
        public List<NodeModel> ConvertAllLabelToNormalNode()
        {
            // The filter runs once here. The returned list tells the caller exactly which nodes to
            // save, or to undo later.
            var changed = GetAllNodes().Where(s => s.NodeType == MMNodeType.Label).ToList();
            foreach (var node in changed)
            {
                // OldNodeType is set before NodeType, so a listener that reacts to the NodeType
                // change already sees Label as the old type.
                node.OldNodeType = MMNodeType.Label;
                node.NodeType = MMNodeType.Normal;
            }
            return changed;
        }

        /// <summary>
        /// 恢复ConvertAllLabelToNormalNode转换过的节点，返回被修改的节点
        /// </summary>
        public List<NodeModel> RollBackLabelToNormalNodeConvert()
        {
            // Nodes that were Normal from the start are left alone, because their OldNodeType is
            // not Label. OldNodeType stays Label after the restore.
            var changed = GetAllNodes().Where(s => s.NodeType == MMNodeType.Normal && s.OldNodeType == MMNodeType.Label).ToList();
            foreach (var node in changed)
            {
                node.NodeType = MMNodeType.Label;
            }
            return changed;
        }

        private static ObservableCollection<T> CopyList<T>(ObservableCollection<T> source)
        {
            // The copy is shallow: the elements are shared, and a null source stays null.
            return source == null ? null : new ObservableCollection<T>(source);
        }

        /// <summary>
        /// 原左/右子节点列表中的节点换成拷贝中同位置的子节点
        /// </summary>
        private ObservableCollection<NodeModel> CopySides(ObservableCollection<NodeModel> side, ObservableCollection<NodeModel> subCopies)
        {
            if (side == null)
            {
                return null;
            }
            // Each side node is matched to its position in the original SubNodeModels, and the
            // copy at that position is taken. For example, children [B, C, D] with left side [D,
            // B] gives indices 2 and 0, so the result is [D', B']. Side entries that are not
            // children are dropped. subCopies must be in the same order as SubNodeModels.
            return new ObservableCollection<NodeModel>(side.Where(s => SubNodeModels != null && SubNodeModels.Contains(s)).Select(s => subCopies[SubNodeModels.IndexOf(s)]));
        }

        private void SetValue<T>(ref T field, T value, string name)
        {
            // Strings compare by value, but collections and arrays compare by reference. So
            // assigning a new collection with the same items still raises PropertyChanged.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// 属性值更改的时候，触发此事件
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            // When no one is subscribed, nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
