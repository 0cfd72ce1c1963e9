/*
 * Holds the state of one map or folder entry in a workspace tree, and raises PropertyChanged
 * whenever a setter receives a different value so that WPF bindings follow it. Entries link into a
 * tree through ParentFileModel and ChildFileModels. Setting WorkSpaceIdentifier or WorkSpaceModel
 * pushes the new value down through every descendant, while GetFirstFolderMap walks up the tree
 * and GetAllMapModel and SaveImage walk down it. CopyInstance clones an entry by copying every
 * writable property through reflection in DataUpdate, then replaces the shared child list and root
 * node with deep copies. MapComparer treats two entries as equal when their Identifier strings
 * match, which also holds for an entry and its copy.
 */
using Business.Enum;
using DAL;
using System;
using System.Collections.Generic;
using System.Reflection;
using Application = System.Windows.Application;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Drawing;
using System.Runtime.InteropServices;
using Business.BusinessModel.Model;
using Common;
using System.Windows.Controls;
using System.Linq;
using static System.Console;

namespace Business.BusinessModel
{
    /// <summary>
    /// Most setters follow one pattern: compare with the stored value, store it, then raise
    /// PropertyChanged with the property name, so assigning an equal value raises nothing.
    /// DeviceCode breaks this pattern by never notifying. IsMulitSelect breaks it by notifying on
    /// every assignment.
    /// </summary>
    public class MapModel : INotifyPropertyChanged
    {

        #region 属性
        private string _workSpaceIdentifier;
        private WorkSpaceModel _workSpaceModel;
        private string identifier;
        /// <summary>
        /// 唯一标识
        /// 代表为自己的一个唯一标识
        /// 因为map可以加载其他用户或者项目中的map文件，可能会存在标识冲突的问题
        /// 同时也和同项目中的不同人之间的修改有关
        /// 放到这个地方目的是为了方便以后的扩展，防止以后方便将修改后重复的id篡改
        /// </summary>
        public string Identifier
        {
            get
            {
                return identifier;
            }
            set
            {
                // The comparison is string equality, so reassigning the same id raises no event.
                // The constructor assigns a new GUID here before any handler can be attached.
                if (identifier != value)
                {
                    identifier = value;
                    OnPropertyChanged("Identifier");
                }
            }
        }

        /// <summary>
        /// 来源标识，当导图发现冲突时，解决冲突的时候 ，应该有一个导图指明了冲突来源，发生唯一性冲突，这样可以防止相互依赖
        /// </summary>
        private string sourceIdentifier;

        public string SourceIdentifier
        {
            get { return sourceIdentifier; }
            set
            {
                if (sourceIdentifier != value)
                {
                    sourceIdentifier = value;
                    OnPropertyChanged("SourceIdentifier");
                }
            }
        }

        /// <summary>
        /// 在某一个工作区的唯一标识 每次切换工作区之后，需要将所有在工作区下的内容全部替换
        /// 不能直接使用_sourceWorkSpaceIdentifier表示，有心标识，需要能够复用
        /// 当导图与工作区关联时，这个属性有重要的意义
        /// 标识当前导图在那个工作区中，就可以向后续的指向工作区，从而指向导图
        /// </summary>
        public string WorkSpaceIdentifier
        {
            get
            {
                return _workSpaceIdentifier;
            }
            set
            {
                if (value != _workSpaceIdentifier)
                {
                    _workSpaceIdentifier = value;
                    // The new value goes into each direct child through that child's own setter,
                    // which in turn pushes it into its children, so one assignment re-tags the
                    // whole subtree. For root R holding folder F, which holds map M, the fields
                    // are set in the order R, F, M, but the events are raised in the order M, F,
                    // R.
                    if (ChildFileModels != null && ChildFileModels.Count > 0)
                    {
                        foreach (MapModel item in ChildFileModels)
                        {
                            // The null-or-empty test keeps Equals from being called on a null id.
                            // Children that already hold the value are skipped, and their subtrees
                            // are not revisited.
                            if (string.IsNullOrEmpty(item.WorkSpaceIdentifier) || !item.WorkSpaceIdentifier.Equals(value))
                            {
                                item.WorkSpaceIdentifier = value;
                            }
                        }
                    }
                    // This is raised only after the whole subtree has been updated, so a handler
                    // on this entry sees every descendant already carrying the new id.
                    OnPropertyChanged("WorkSpaceIdentifier");
                }
            }
        }

        /// <summary>
        /// 当前导图的父级导图，，不涉及到工作区的关系，反正就是作为一个标识用作冲突检查
        /// 重点：没有涉及到笔记面板
        /// </summary>
        private string parentIdentifier;

        public string ParentIdentifier
        {
            get { return parentIdentifier; }
            set
            {
                if (parentIdentifier != value)
                {
                    parentIdentifier = value;
                    OnPropertyChanged("ParentIdentifier");
                }
            }
        }

        /// <summary>
        /// 当前导图的子级导图
        /// 作用和上边的类似
        /// 当检查存在唯一性冲突时，不仅需要改掉标识，还需要来源标识。
        /// </summary>
        private ObservableCollection<string> childsIdentifiers;

        public ObservableCollection<string> ChildsIdentifiers
        {
            get { return childsIdentifiers; }
            set
            {
                // Replacing the collection notifies, but adding to or removing from the existing
                // collection raises only that collection's own CollectionChanged, not this
                // PropertyChanged.
                if (childsIdentifiers != value)
                {
                    childsIdentifiers = value;
                    OnPropertyChanged("ChildsIdentifiers");
                }
            }
        }


        /// <summary>
        /// UI 根节点
        /// </summary>
        private string rootNodeIdentifier;

        public string RootNodeIdentifier
        {
            get { return rootNodeIdentifier; }
            set
            {
                if (rootNodeIdentifier != value)
                {
                    rootNodeIdentifier = value;
                    OnPropertyChanged("RootNodeIdentifier");
                }
            }
        }

        private string name;
        /// <summary>
        /// 导图名字的copy
        /// 为了处理显示名字的转换 名字在save的时候存到数据库1
        /// 比如当前map/folder name改了，导图和目录需要考虑反填的问题
        /// 如果不考虑反填，在导图/目录改了名字后，保存的时候会保存为旧的，此处的名字与NodeModel的Text做了一个绑定同步
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }


        /// <summary>
        /// 导图皮肤索引
        /// </summary>
        private int skinIndex;

        public int SkinIndex
        {
            get { return skinIndex; }
            set
            {
                if (skinIndex != value)
                {
                    skinIndex = value;
                    OnPropertyChanged("SkinIndex");
                }
            }
        }

        /// <summary>
        /// 子节点是否展开
        /// </summary>
        private bool expanded;

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (expanded != value)
                {
                    expanded = value;
                    OnPropertyChanged("Expanded");
                }
            }
        }

        /// <summary>
        /// 文件类型文件夹还是文件,不等于MMMapType，因为这个type是为了判断导图所属类型的。
        /// </summary>
        private int type;

        public int Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// 文件类型  自身为那种导图类型文件，Folder/Item (文件夹还是具体的导图文件)，影响数据库查询范围
        /// </summary>
        private MMMapType fileType;

        public MMMapType FileType
        {
            get { return fileType; }
            set
            {
                if (fileType != value)
                {
                    fileType = value;
                    OnPropertyChanged("FileType");
                }
            }
        }

        /// <summary>
        /// 页面布局
        /// </summary>
        private PageLayoutType layoutType;

        public PageLayoutType LayoutType
        {
            get => layoutType;
            set
            {
                if (layoutType != value)
                {
                    layoutType = value;
                    OnPropertyChanged("LayoutType");
                }
            }
        }

        /// <summary>
        /// 线的类型-直线 直折线 斜线
        /// </summary>
        private MMLineType lineType;

        public MMLineType LineType
        {
            get { return lineType; }
            set
            {
                if (lineType != value)
                {
                    lineType = value;
                    OnPropertyChanged("LineType");
                }
            }
        }

        /// <summary>
        /// 修改优先级 普通 高
        /// ModifyPriority的目的是为了解决以下情况的问题，处于子集的导图或者内部节点，因为不属于mapModel对象，
        /// 而在程序中可能会存在直接修改DataBaseModel的列表从而完成修改，导致ModifyPriority属性不会改,从而无法上传到数据库中，
        /// 故提出高优先级的概念，当不满足状态的时候，无论是否修改，都需要主动上传数据到云端。
        /// 参考使用场景：当全部导图打开按下ctrl+d的时候,会将数据库中最新的数据，此时需要保证能够实时上传到云端。
        /// </summary>
        private ModifyPriority modifyPriority;


        public ModifyPriority ModifyPriority
        {
            get { return modifyPriority; }
            set
            {
                if (modifyPriority != value)
                {
                    modifyPriority = value;
                    OnPropertyChanged("ModifyPriority");
                }
            }
        }

        /// <summary>
        /// 只作为标志判断依据，不做修改后的状态数据
        /// </summary>
        private ModifyPriority fileModifyPriority;

        public ModifyPriority FileModifyPriority
        {
            get { return fileModifyPriority; }
            set
            {
                if (fileModifyPriority != value)
                {
                    fileModifyPriority = value;
                    OnPropertyChanged("FileModifyPriority");
                }
            }
        }

        /// <summary>
        /// 不想和FileModifyPriority进行绑定，
        /// FileModifyPriority代表的是当前更改状态，用作上传，由于上传请求是异步请求，可能展示高优先级，又修改本地的优先级状态
        /// 那么之前的请求如果没有返回完成的情况下，通过界面的状态没办法初始化，所以定义的纯粹的只由从服务器上拿到的状态
        /// FileModifyPriority要不停的赋值为Normal，但是CloudHightPriorityModifyTime不能改
        /// 在界面上，看CloudHightPriorityModifyTime和本地数据库的ModifyTime是否一致,用于变色
        /// </summary>
        private string cloudHighPriorityModifyTime;

        public string CloudHightPriorityModifyTime
        {
            get => cloudHighPriorityModifyTime;
            set
            {
                if (cloudHighPriorityModifyTime != value)
                {
                    cloudHighPriorityModifyTime = value;
                    OnPropertyChanged("CloudHightPriorityModifyTime");
                }
            }
        }


        /// <summary>
        /// 上传时间
        /// </summary>
        private string uploadTime;

        public string UploadTime
        {
            get { return uploadTime; }
            set
            {
                if (uploadTime != value)
                {
                    uploadTime = value;
                    OnPropertyChanged("UploadTime");
                }
            }
        }


        /// <summary>
        /// 修改时间
        /// </summary>
        private string modifyTime;

        /// <summary>
        /// set时间会存在线程竞争
        /// </summary>
        public event PropertyChangedEventHandler ModifyTimeChanged;

        public string ModifyTime
        {
            get { return modifyTime; }
            set
            {
                if (modifyTime != value)
                {
                    modifyTime = value;
                    OnPropertyChanged("ModifyTime");
                    // ModifyTimeChanged is raised after the ordinary PropertyChanged, and only
                    // when the string actually differs from the stored one.
                    OnModifyTimeChanged(modifyTime);
                }
            }
        }

        /// <summary>
        /// 冲突后的文件里用来存放原先同名文件的id
        /// </summary>
        private string conflictFileId;

        public string ConflictFileId
        {
            get { return conflictFileId; }
            set
            {
                if (conflictFileId != value)
                {
                    conflictFileId = value;
                    OnPropertyChanged("ConflictFileId");
                }
            }
        }

        /// <summary>
        /// 冲突后的文件里用来存放原先同名文件的,原先文件已经不存在了
        /// 作用存档冲突文件与原始冲突文件对照，如果原始文件只重命名了，内容可能不一样
        /// </summary>
        private MapModel conflictOriginalFile;

        /// <summary>
        /// 冲突了的原始文件
        /// </summary>
        public MapModel ConflictOriginalFile
        {
            get => conflictOriginalFile;
            set
            {
                // MapModel does not overload != or Equals, so this compares references. Assigning
                // a different object with the same Identifier still stores it and notifies.
                if (conflictOriginalFile != value)
                {
                    conflictOriginalFile = value;
                    OnPropertyChanged("ConflictOriginalFile");
                }
            }
        }

        private MapModel conflictFile;

        /// <summary>
        /// 如果有冲突，将冲突的未加载的url设置到这里，提示
        /// </summary>
        public MapModel ConflictFile
        {
            get => conflictFile;
            set
            {
                if (conflictFile != value)
                {
                    conflictFile = value;
                    OnPropertyChanged("ConflictFile");
                }
            }
        }


        /// <summary>
        /// 从哪个设备生成的导图的code
        /// </summary>
        private string deviceCode;

        public string DeviceCode
        {
            get { return deviceCode; }
            set
            {
                if (deviceCode != value)
                {
                    // No PropertyChanged is raised here, so a binding on DeviceCode does not
                    // refresh when the value changes.
                    deviceCode = value;
                }
            }
        }

        /// <summary>
        /// 是否可以保存
        /// </summary>
        private bool canSave;

        public bool CanSave
        {
            get => canSave;
            set
            {
                if (canSave != value)
                {
                    canSave = value;
                    OnPropertyChanged("CanSave");
                }
            }
        }

        /// <summary>
        /// 字体名称
        /// </summary>
        private string fontName;

        public string FontName
        {
            get { return fontName; }
            set
            {
                if (fontName != value)
                {
                    fontName = value;
                    OnPropertyChanged("FontName");
                }
            }
        }

        /// <summary>
        /// 字体大小
        /// </summary>
        private int fontSize;

        public int FontSize
        {
            get { return fontSize; }
            set
            {
                if (fontSize != value)
                {
                    fontSize = value;
                    OnPropertyChanged("FontSize");
                }
            }
        }

        /// <summary>
        /// 字体风格
        /// </summary>
        private int fontStyle;
        public int FontStyle
        {
            get { return fontStyle; }
            set
            {
                if (fontStyle != value)
                {
                    fontStyle = value;
                    OnPropertyChanged("FontStyle");
                }
            }
        }

        /// <summary>
        /// 背景颜色
        /// </summary>
        private string backColor;

        public string BackColor
        {
            get { return backColor; }
            set
            {
                if (backColor != value)
                {
                    backColor = value;
                    OnPropertyChanged("BackColor");
                }
            }
        }

        /// <summary>
        /// 最后修改节点
        /// 当出现这个值的时候,将默认跳转到最后修改节点
        /// </summary>
        private NodeModel sourceNodeModel;
        public NodeModel SourceNodeModel
        {
            get => sourceNodeModel;
            set
            {
                if (sourceNodeModel != value)
                {
                    sourceNodeModel = value;
                    OnPropertyChanged("SourceNodeModel");
                }
            }
        }

        /// <summary>
        /// UI 根节点
        /// </summary>
        private NodeModel rootNodeModel;

        public NodeModel RootNodeModel
        {
            get => rootNodeModel;
            set
            {
                // Replacing the root changes what NodeModels, GetNodeModels and GetNodesCount
                // report, but those derived members raise no change event of their own.
                if (rootNodeModel != value)
                {
                    rootNodeModel = value;
                    OnPropertyChanged("RootNodeModel");
                }
            }
        }

        #endregion

        #region 作为内存时调用对象 - 在进入到面板之后只能修改以下属性值

        private MapModel parentFileModel;
        /// <summary>
        /// 父级文件对象
        /// </summary>
        public MapModel ParentFileModel
        {
            get => parentFileModel;
            set
            {
                // Setting the parent does not add this entry to the parent's ChildFileModels.
                // Callers keep the two links in step themselves, as CopyInstance does.
                if (parentFileModel != value)
                {
                    parentFileModel = value;
                    OnPropertyChanged("ParentFileModel");
                }
            }
        }

        /// <summary>
        /// This is a public field rather than a property, so it raises no change notification and
        /// DataUpdate does not copy it.
        /// </summary>
        public ClientType ClientType;

        public WorkSpaceModel WorkSpaceModel
        {
            get
            {
                return _workSpaceModel;
            }
            set
            {
                if (_workSpaceModel != value)
                {
                    _workSpaceModel = value;
                    // The cascade works like the one in WorkSpaceIdentifier: each child's setter
                    // recurses into its own children, and this entry notifies last.
                    if (ChildFileModels != null && ChildFileModels.Count > 0)
                    {
                        foreach (MapModel item in ChildFileModels)
                        {
                            if (item.WorkSpaceModel == null || item.WorkSpaceModel != value)
                            {
                                item.WorkSpaceModel = value;
                            }
                        }
                    }
                    OnPropertyChanged("WorkSpaceModel");
                }
            }
        }

        /// <summary>
        /// 文件file
        /// </summary>
        private ObservableCollection<MapModel> childFileModels;

        /// <summary>
        /// 子集文件对象  map/folder
        /// </summary>
        public ObservableCollection<MapModel> ChildFileModels
        {
            get => childFileModels;
            set
            {
                // Replacing the list neither sets ParentFileModel on the new children nor pushes
                // WorkSpaceIdentifier or WorkSpaceModel into them. Those cascades run only when
                // those two properties themselves change.
                if (childFileModels != value)
                {
                    childFileModels = value;
                    OnPropertyChanged("ChildFileModels");
                }

            }
        }

        /// <summary>
        /// 导图上的节点
        /// </summary>
        public ObservableCollection<NodeModel> NodeModels
        {
            get
            {
                // Each read rebuilds the list from the root node, so the result is a snapshot.
                // With no root, a new empty collection is returned, and items added to it are not
                // kept by the map.
                if (RootNodeModel != null)
                {
                    return this.rootNodeModel.GetAllNodes();
                }
                return new ObservableCollection<NodeModel>();
            }
        }

        /// <summary>
        /// 获取当前导图的节点数
        /// </summary>
        /// <returns></returns>
        public int GetNodesCount()
        {
            if (RootNodeModel == null)
            {
                return 0;
            }
            else
            {
                // The +1 counts the root itself on top of GetChildsCount. A map whose root has no
                // descendants returns 1, and a map with no root returns 0.
                return RootNodeModel.GetChildsCount() + 1;
            }
        }
        /// <summary>
        /// 在对象的父节点中寻找第一个folder
        /// 若无folder，则返回null
        /// </summary>
        /// <returns></returns>
        public MapModel GetFirstFolderMap()
        {
            // Walks up the ParentFileModel chain and returns this entry when it is itself a
            // folder. For example, map M inside folder F inside root folder R returns F, and a map
            // with no parent returns null.
            if (this.FileType == MMMapType.Group)
            {
                return this;
            }
            else if (this.ParentFileModel == null)
            {
                return null;
            }
            else
            {
                if (this.ParentFileModel.FileType == MMMapType.Group) { return this.ParentFileModel; }
                else { return this.ParentFileModel.GetFirstFolderMap(); }
            }
        }


        /// <summary>
        /// Collects this entry and every descendant depth-first, adding each child's subtree before
        /// the entry itself. For folder F holding folder G (which holds map M) and then map N, the
        /// result is M, G, N, F. ChildFileModels is iterated without a null check, so it must be
        /// non-null throughout the subtree.
        /// </summary>
        public List<MapModel> GetAllMapModel()
        {
            List<MapModel> tmp = new List<MapModel>();
            foreach (MapModel item in this.ChildFileModels)
            {
                tmp.AddRange(item.GetAllMapModel());
            }
            tmp.Add(this);
            return tmp;
        }


        /// <summary>
        /// 拿到根节点下所有节点
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<NodeModel> GetNodeModels()
        {
            // Gives the same result as the NodeModels property: a snapshot taken from the root
            // node, or a new empty collection when there is no root.
            if (RootNodeModel == null)
            {
                return new ObservableCollection<NodeModel>();
            }
            return RootNodeModel.GetAllNodes();
        }

        /// <summary>
        /// 是否是根级文件
        /// </summary>
        public bool IsRootMap
        {
            get
            {
                // When the entry is attached to a workspace, root status depends only on matching
                // the workspace's root file id, whatever ParentFileModel holds. Identifier must be
                // non-null here, because Equals is called on it.
                if (this.WorkSpaceModel != null)
                {
                    return Identifier.Equals(this.WorkSpaceModel.rootFileIdentifier);
                }
                else
                {
                    // Without a workspace, any entry with no parent counts as a root, so a freshly
                    // constructed MapModel reports true.
                    if (this.ParentFileModel == null)
                    {
                        return true;
                    }
                    return false;
                }
            }

        }

        #endregion

        #region 事件

        /// <summary>
        /// 属性改变事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        #endregion
        private bool isMulitSelect = false;

        public bool IsMulitSelect
        {
            get { return isMulitSelect; }
            set
            {
                if (isMulitSelect != value)
                {
                    isMulitSelect = value;
                }
                // This is raised outside the change check, so assigning the current value still
                // notifies listeners again.
                this.OnPropertyChanged("IsMulitSelect");
            }
        }

        /// <summary>
        /// Descends toward an Item. An Item returns itself; otherwise only the first non-null child
        /// is explored and its result returned, so later siblings are never searched. When no Item
        /// is reached, the last folder visited is returned: folder F with children [empty folder G,
        /// map M] returns G.
        /// </summary>
        public MapModel GetFirstItemMapModel()
        {
            if (this.FileType == MMMapType.Item)
            {
                return this;
            }
            else if (this.ChildFileModels != null)
            {
                foreach (var item in ChildFileModels)
                {
                    if (item != null)
                    {
                        return item.GetFirstItemMapModel();
                    }

                }
                // Reached when the child list is empty or every child in it is null.
                return this;
            }
            else
            {
                return this;
            }
        }
        private SkinModel skinModel;
        public SkinModel SkinModel
        {
            get { return skinModel; }
            set
            {
                if (skinModel != value)
                {
                    skinModel = value;
                    this.OnPropertyChanged("SkinModel");
                }
            }
        }

        public MMUndoManager UndoMG { get; set; }

        public bool IsDifferent(MapModel mapModel)
        {
            if (!mapModel.name.Equals(this.name))
            {
                return true;
            }
            if (mapModel.FileType != FileType)
            {
                return true;
            }
            if (mapModel.ChildsIdentifiers.Count != ChildsIdentifiers.Count)
            {
                return true;
            }
            for (int i = 0; i < ChildsIdentifiers.Count; i++)
            {
                if (!mapModel.ChildsIdentifiers[i].Equals(ChildsIdentifiers[i])) { return true; }
            }
            return false;
        }


        public void DataUpdate(MapModel map)
        {
            if (map != null)
            {
                System.Type type = typeof(MapModel);
                // Only public instance properties are returned. Read-only ones such as NodeModels
                // and IsRootMap are skipped by the CanWrite test, and fields such as ClientType,
                // treeNodeMap and LoadTime are never copied.
                PropertyInfo[] properties = type.GetProperties();
                foreach (var property in properties)
                {
                    if (property.CanWrite)
                    {
                        // Each value is read from map and written through the normal setter, so
                        // PropertyChanged fires for every value that differs. Identifier,
                        // ChildFileModels, ParentFileModel and RootNodeModel are copied as
                        // references, so afterwards this entry shares those objects with map. A
                        // null map leaves this entry untouched.
                        property.SetValue(this, property.GetValue(map));
                    }
                }
            }
        }

        public MapModel CopyInstance()
        {
            try
            {
                MapModel mapModel = new MapModel();
                // After this call the copy has the same Identifier as the source and, for the
                // moment, the source's own child list and root node objects. The steps below
                // replace those with deep copies.
                mapModel.DataUpdate(this);
                List<MapModel> childModels = new List<MapModel>();
                // Each child is copied recursively and re-parented to the copy, and a child whose
                // copy returned null is left out. If the source's child list is null, this block
                // is skipped and the copy keeps the null reference set by DataUpdate.
                if (this.ChildFileModels != null)
                {
                    foreach (var item in this.ChildFileModels)
                    {
                        MapModel childCopy = item.CopyInstance();
                        if (childCopy != null)
                        {
                            childModels.Add(childCopy);
                            childCopy.ParentFileModel = mapModel;
                        }
                    }
                    mapModel.ChildFileModels = new ObservableCollection<MapModel>(childModels);
                }
                NodeModel nodeModel = this.RootNodeModel?.CopyInstance();
                // Stored through the field, so the copy raises no RootNodeModel change. When the
                // source has no root, this resets the field to null, dropping the shared reference
                // that DataUpdate set.
                mapModel.rootNodeModel = nodeModel;
                if (nodeModel != null)
                {
                    // Points the cloned node tree back at the new map rather than at the source.
                    nodeModel.MapModel = mapModel;
                }
                return mapModel;
            }
            catch (Exception)
            {

            }

            // An exception in this entry's own copy yields null. An exception in a child's copy is
            // caught in that child's call, so the parent still returns a copy that lacks that
            // child.
            return null;

        }

        /// <summary>
        /// A public field, so it raises no change notification and is not carried over by
        /// DataUpdate or CopyInstance.
        /// </summary>
        public bool treeNodeMap = false;

        /// <summary>
        /// Saves the root node's image through SaveCopyImage, then recurses into every child, so a
        /// parent is handled before its children. The child list is iterated without a null check,
        /// so it must be non-null.
        /// </summary>
        public void SaveImage()
        {
            if (this.rootNodeModel != null)
            {
                this.rootNodeModel.SaveCopyImage();
            }

            foreach (MapModel item in this.childFileModels)
            {
                item.SaveImage();
            }
        }

        public void SetHighModifyPriority(string modifyTime)
        {
            // A null or empty time leaves all three values untouched. Otherwise both priorities
            // become High before ModifyTime is assigned, so ModifyTimeChanged handlers already see
            // the High priorities. If the time equals the current one, only the priority changes
            // notify.
            if (!string.IsNullOrEmpty(modifyTime))
            {
                ModifyPriority = Enum.ModifyPriority.High;
                FileModifyPriority = Enum.ModifyPriority.High;
                ModifyTime = modifyTime;
            }
        }

        /// <summary>
        /// 属性值更改的时候，触发此事件
        /// </summary>
        /// <param name="name">name属性值</param>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void OnModifyTimeChanged(string modifyTime)
        {
            // The event argument's PropertyName carries the new time string itself rather than a
            // property name, so a handler reads e.PropertyName to get the value just assigned.
            ModifyTimeChanged?.Invoke(this, new PropertyChangedEventArgs(modifyTime));
        }
        /// <summary>
        /// A public field: it raises no change notification and is not copied by DataUpdate, so a
        /// copy starts with null here.
        /// </summary>
        public string LoadTime = null;

        public MapModel()
        {
            // Every new entry gets a fresh GUID, so two separately constructed maps compare
            // unequal under MapComparer until an Identifier is copied or assigned.
            Identifier = Guid.NewGuid().ToString();
            // Both collections start empty rather than null. GetAllMapModel and SaveImage iterate
            // the child list without a null check and depend on this.
            ChildFileModels = new System.Collections.ObjectModel.ObservableCollection<MapModel>();
            ChildsIdentifiers = new ObservableCollection<string>();
            CanSave = true;
        }
    }

    /// <summary>
    /// Equality is decided by the Identifier string alone. Distinct objects, including a map and
    /// its CopyInstance result, are equal when their ids match, and two entries whose ids are both
    /// null are also equal.
    /// </summary>
    public class MapComparer : IEqualityComparer<MapModel>
    {
        public bool Equals(MapModel x, MapModel y)
        {
            if (ReferenceEquals(x, y))
                return true;

            // After the reference check, exactly one side being null means the two are unequal.
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                return false;

            return x.Identifier == y.Identifier;
        }

        public int GetHashCode(MapModel obj)
        {
            if (obj == null)
                return 0;

            // A null id hashes to 0, which agrees with Equals treating two null ids as equal. The
            // hash comes from the Identifier at the time of the call, so changing Identifier while
            // the entry is in a hash set or dictionary leaves it filed under the old hash.
            return obj.Identifier != null ? obj.Identifier.GetHashCode() : 0;
        }
    }
}
