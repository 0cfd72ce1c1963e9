/*
 * Provides the shared behavior of a mind-map node view. It wraps a NodeModel, keeps a tree of
 * child view nodes (with separate left and right lists under the root), and manages small visual
 * buttons for folding, submaps, returning to the main map and formulas. Geometry flows from
 * Location and a content size through CalculateTotalSize and calculateContentRect to the button
 * positions, which Render and RenderInContext recompute before drawing. Structural edits such as
 * adding, pasting, moving and folding run inside DataInstanceManager transactions. Each takes a
 * pre-change snapshot from FileModifyCheckManager, updates the model through NodeRepository,
 * saves, and for local databases flags the file as modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.IO;
using System.Drawing.Imaging;

using System.Windows.Media.Imaging;

using Business.BusinessModel;
using Business.Enum;

using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WPFMindControls.Data;
using WPFMindControls.Map;
using WPFMindControls.Layout;
using WPFMindControls.Visualize;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using WPFMindControls.Render;
using Common;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.FileModifyCheck;
using DAL;

namespace WPFMindControls.Node
{
    /// <summary>
    /// 标准节点
    /// </summary>
    public abstract class MindBaseNode : MindVisual
    {
        /// <summary>
        /// Side length of the square fold, submap and go-to-main-map buttons. It is also the
        /// horizontal offset applied to ContentRect when the fold button sits on the left.
        /// </summary>
        protected static readonly double foldBtnSize = 13;
        /// <summary>
        /// Width and height of the formula button, which configFormulaBtnLocation places just above
        /// the content area.
        /// </summary>
        static readonly double formulaWidth = 15;
        static readonly double formulaHeight = 15;

        /// <summary>
        /// Lower bounds that CalculateTotalSize applies to the content size before margins are
        /// added, so even an empty node is at least 50 by 20 plus margins.
        /// </summary>
        protected static readonly double _minWidth = 50;
        protected static readonly double _minHeight = 20;

        protected static readonly double _BorderRadius = 5;

        /// <summary>
        /// Amount by which GetHoverRect inflates ContentRect on every side: a 100x40 content rect
        /// becomes a 106x46 hover rect, because Rect.Inflate adds the gap on both sides.
        /// </summary>
        protected static double _hoverGap = 3;

        /// <summary>
        /// Icon geometries are copied lazily from the Map by ConfigGeometry. Until a Map is
        /// attached they stay null, so buttons created in the constructor start without icons and
        /// receive them on the first render.
        /// </summary>
        System.Windows.Media.Geometry shrink_icon_geometry;
        System.Windows.Media.Geometry enlarge_icon_geometry;
        System.Windows.Media.Geometry submap_icon_geometry;
        System.Windows.Media.Geometry formula_icon_geometry;

        System.Windows.Media.Geometry gotoMainMap_icon_geometry;

        #region public 字段
        public bool Selected { get; set; }
        public bool Hovered { get; set; }
        /// <summary>
        /// Set to true by MoveToParentNode after a node is reordered within its parent.
        /// </summary>
        public bool HasChangeIndex { get; set; }

        /// <summary>
        /// The setter truncates both coordinates toward zero with an int cast, so (10.7, -3.2)
        /// becomes (10, -3). It then recomputes ContentRect so its origin follows the new location,
        /// shifted right by foldBtnSize when the fold button is on the left.
        /// </summary>
        public Point Location
        {
            get { return _location; }
            set
            {
                _location = new Point((int)value.X, (int)value.Y);
                calculateContentRect();
            }
        }
        /// <summary>
        /// Total footprint including margins and the fold button. It is written by the
        /// config*Location methods from CalculateTotalSize, and Width and Height read from it.
        /// </summary>
        public Size Size { get; set; }
        public Rect ContentRect { get; set; }
        public double Width { get { return Size.Width; } }
        public double Height { get { return Size.Height; } }

        /// <summary>
        /// Page number printed in the badge that RenderInContext draws when NeedCut is set.
        /// </summary>
        public int PrintPageIndex;
        public bool DisableRender = false;

        /// <summary>
        /// A node whose model has no parent identifier (the root) can never be folded. The setter
        /// forces false in that case, so assigning true to a root is ignored. While NodeModel is
        /// still null, the value is stored as given.
        /// </summary>
        public bool Folded
        {
            get { return m_folded; }
            set
            {
                m_folded = value;
                if (NodeModel != null && string.IsNullOrEmpty(NodeModel.ParentIdentifier))
                {
                    m_folded = false;
                }
            }
        }
        /// <summary>
        /// True when the model lists at least one content map. NodeModel is dereferenced directly,
        /// so this requires the model to be set.
        /// </summary>
        public bool ContainSubmap
        {
            get
            {
                return NodeModel.ContentMapModels != null && NodeModel.ContentMapModels.Count > 0;
            }
        }

        /// <summary>
        /// True only on the root node of a map that has a SourceNodeModel, meaning the map's
        /// RootNodeIdentifier equals this node's identifier.
        /// </summary>
        public bool CanGotoMainMap
        {
            get
            {
                return NodeModel.MapModel.SourceNodeModel != null && NodeModel.MapModel.RootNodeIdentifier.Equals(NodeModel.Identifier);
            }
        }

        /// <summary>
        /// Written only by CheckCanInsertFormula, where it becomes true while this node is the
        /// map's current edit node.
        /// </summary>
        private bool CanInsertFormula { get; set; }

        public bool Moving { get; set; }
        /// <summary>
        /// When true, RenderInContext draws a page badge next to this node and does not draw its
        /// children.
        /// </summary>
        public bool NeedCut { get; set; }

        public NodeModel NodeModel { get; set; }
        public SkinInfo Skin { get; set; }
        public MindMap Map { get; set; }
        /// <summary>
        /// Padding around the text or image: X is added on the left and right, Y on the top and
        /// bottom.
        /// </summary>
        public Point margin { get; set; }
        public LayoutPostionUtil LayoutPosiUtil { get; set; }
        /// <summary>
        /// Wraps m_foldBtn. ConfigGeometry reads and writes the field directly, so both names refer
        /// to the same button.
        /// </summary>
        public VisualButton FoldedBtn
        {
            get
            {
                return m_foldBtn;
            }
            set
            {
                m_foldBtn = value;
            }
        }

        public VisualButton SubmapBtn { get; set; }

        public VisualButton FormulaBtn { get; set; }

        public VisualButton GotoMainMapBtn { get; set; }

        /// <summary>
        /// ChildNodes holds all children in order. LeftChildren and RightChildren are filled only
        /// on the root, by ValidateSubNodes and by AddChildNode with an index, and contain nodes
        /// drawn from ChildNodes.
        /// </summary>
        public List<MindBaseNode> ChildNodes;
        public List<MindBaseNode> RightChildren;
        public List<MindBaseNode> LeftChildren;
        /// <summary>
        /// Null means this is the root of the view tree. setFoldState, AddChildNode, GetNodeIndex
        /// and RenderInContext all branch on this.
        /// </summary>
        public MindBaseNode ParentNode;

        /// <summary>
        /// Setting the position immediately moves the fold button through configFoldBtnLocation,
        /// which also recomputes Size and ContentRect.
        /// </summary>
        public FoldBtnPosition FoldBtnPosition
        {
            get { return _foldBtnPosition; }
            set
            {
                _foldBtnPosition = value;
                configFoldBtnLocation();
            }
        }

        #endregion public 字段


        #region private 字段
        private Point _location;

        private FoldBtnPosition _foldBtnPosition;

        private bool m_folded;

        private VisualButton m_foldBtn;


        #endregion private 字段


        #region protected 字段

        /// <summary>
        /// Content size after the minimum clamp, stored by CalculateTotalSize so subclasses can use
        /// it.
        /// </summary>
        protected Size m_contentSize;

        #endregion protected 字段

        /// <summary>
        /// Subclasses supply the endpoints of the connecting lines and react to a skin or
        /// page-layout change.
        /// </summary>
        public abstract Point GetDrawLineStartPoint();

        public abstract Point GetDrawLineEndPoint();

        public abstract void SetSkinInfo(SkinInfo skinInfo, PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType);

        /// <summary>
        /// Creates an empty child text node and adds it to both the model and the view tree. It
        /// unfolds this node, focuses the render on it, scrolls the new node into view, saves both
        /// nodes, and returns the new node.
        /// </summary>
        public MindBaseNode AddNewTextNode(bool isLabelNode = false)
        {
            // The snapshot is taken before any change, so the modify-check pool records this
            // node's state from before it gained the child.
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            MMNodeType nodeType = MMNodeType.Normal;
            if (isLabelNode)
            {
                nodeType = MMNodeType.Label;
            }
            else
            {
                // A plain child of a node of type 0 becomes a Main node. Otherwise it is a Normal
                // node, or a Label node when requested.
                if (GetNodeType() == 0)
                {
                    nodeType = MMNodeType.Main;
                }
            }
            MindNormalNode newNode = null;
            // Every step runs in one data transaction, so the model insert, both saves and the
            // modify-state check are committed together.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                // Unfolds without a refresh or save because the render and SaveData later in this
                // block cover both. Otherwise the new child would be added under a hidden subtree.
                if (Folded)
                {
                    UnfoldSelf(false, false);
                }
                MapModel mapModel = this.Map.MapModel;
                NodeModel newNodeModel = new NodeModel();
                newNodeModel.NodeType = nodeType;
                newNodeModel.MapModel = mapModel;
                newNodeModel.MapIdentifier = mapModel.Identifier;
                // The new model gets the default font explicitly. Label nodes are left aligned and
                // all other nodes are centered.
                newNodeModel.SetFont(FontUtil.DefaultFontFamily.Source, (int)FontUtil.DefaultFontSize);
                newNodeModel.NodeString = "";
                if (isLabelNode)
                {
                    newNodeModel.Alignment = Business.Enum.MMTextAlignment.Left;
                }
                else
                {
                    newNodeModel.Alignment = Business.Enum.MMTextAlignment.Center;
                }
                // AddChildNodeModel inserts the model under this node's model through the
                // repository, skipping the insert if the model is already a sub-model.
                AddChildNodeModel(newNodeModel);
                newNode = new MindNormalNode(newNodeModel, Skin);
                // AddChildNode sets the parent link, revalidates the root's side lists and
                // refreshes the fold button. Map.AddNode then places the new node on the canvas.
                AddChildNode(newNode);
                Map.AddNode(newNode);

                CheckHasChildren();//配置当前对象，是否有孩子节点
                Map.UnselectedAllNode();//取消其他处于编辑状态节点的编辑状态
                Map.RenderWithFocusNode(this);
                //调整滚动区
                Map.ScrollNodeToVisibleRect(newNode, false);

                // The pool is updated with the snapshot from before the change, then both nodes
                // are saved. The file-modify check runs only for local databases.
                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preNodeModel });
                this.SaveData();
                newNode.SaveData();
                if (Map != null && Map.DatabaseType == DatabaseType.Local)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.Medium);
                }
            });
            return newNode;
        }

        /// <summary>
        /// Depth-first pre-order search that matches by identifier rather than by reference, and
        /// includes this node and folded subtrees. Returns null when nothing matches.
        /// </summary>
        public MindBaseNode GetNodeByModel(NodeModel nodeModel)
        {
            if (NodeModel.Identifier.Equals(nodeModel.Identifier))
            {
                return this;
            }

            foreach (MindBaseNode childNode in ChildNodes)
            {
                MindBaseNode targetNode = childNode.GetNodeByModel(nodeModel);
                if (targetNode != null)
                {
                    return targetNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Follows ParentNode links upward and returns the last node reached, which is this node
        /// when it has no parent.
        /// </summary>
        internal MindBaseNode GetRootNode()
        {
            MindBaseNode parent = this.ParentNode;
            MindBaseNode child = this;
            while (parent != null)
            {
                child = parent;
                parent = parent.ParentNode;
            }

            return child;
        }

        #region constructor
        /// <summary>
        /// Location is set first, while FoldedBtn is still null, so ContentRect starts at the
        /// origin. Folded is assigned after NodeModel so that the setter's root rule can see the
        /// model.
        /// </summary>
        public MindBaseNode(NodeModel nodeModel, SkinInfo skin)
        {
            this.Location = new Point(0, 0);

            ChildNodes = new List<MindBaseNode>();
            LeftChildren = new List<MindBaseNode>();
            RightChildren = new List<MindBaseNode>();

            NodeModel = nodeModel;
            Folded = nodeModel.HideSubNode;
            Skin = skin;

            // A fold button exists only for non-root nodes with at least one sub-model, the same
            // condition CheckHasChildren uses. The icon fields are still null here, so
            // ConfigGeometry fills them in later.
            if (nodeModel.SubNodeModels.Count > 0 && !string.IsNullOrEmpty(nodeModel.ParentIdentifier))
            {
                FoldedBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), shrink_icon_geometry, enlarge_icon_geometry, MindMap.VisualButtonBrush, Folded);
                FoldedBtn.Tag = this;
            }

            if (this.ContainSubmap)
            {
                // The submap button uses its own foreground brush and a separate background brush,
                // unlike the other buttons.
                SubmapBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), submap_icon_geometry, null, MindMap.SubmapBtnForeBrush, false);
                SubmapBtn.BackColor = MindMap.SubmapBtnBackBrush;
                SubmapBtn.Tag = this;
            }
            if (CanGotoMainMap)
            {
                GotoMainMapBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                GotoMainMapBtn.Tag = this;
            }
            if (CanInsertFormula)
            {
                FormulaBtn = new VisualButton(new Rect(new Point(0, 0), new Size(formulaWidth, formulaHeight)), submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                FormulaBtn.Tag = this;
            }
        }
        #endregion constructor

        #region public 方法
        /// <summary>
        /// Walks the whole subtree and starts asynchronous loading only for image nodes that have a
        /// visual parent and whose bounds intersect rect. Children are visited whether or not this
        /// node matched.
        /// </summary>
        public void LoadNodeImage(Rect rect)
        {
            if (this.VisualParent != null && this is MindImageNode)
            {
                MindImageNode imageNode = this as MindImageNode;
                Rect rc = new Rect(imageNode.Location, imageNode.Size);

                if (rect.IntersectsWith(rc))
                {
                    imageNode.LoadImageAsync();
                }
            }

            foreach (MindBaseNode child in ChildNodes)
            {
                child.LoadNodeImage(rect);
            }
        }

        /// <summary>
        /// Same traversal without the visual-parent and intersection checks, so every image node in
        /// the subtree starts loading.
        /// </summary>
        public void LoadAllNodeImage()
        {
            if (this is MindImageNode)
            {
                (this as MindImageNode).LoadImageAsync();
            }

            foreach (MindBaseNode child in ChildNodes)
            {
                child.LoadAllNodeImage();
            }
        }

        /// <summary>
        /// Keeps the fold button consistent with the model. When a non-root model has sub-models,
        /// the button is created with the current Folded state if missing, added to the map and
        /// tagged. Otherwise it is removed from the map and cleared. It runs after every child add
        /// or remove.
        /// </summary>
        protected void CheckHasChildren()
        {
            if (NodeModel.SubNodeModels.Count > 0 && !string.IsNullOrEmpty(NodeModel.ParentIdentifier))
            {
                if (FoldedBtn == null)
                {
                    FoldedBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), shrink_icon_geometry, enlarge_icon_geometry, MindMap.VisualButtonBrush, Folded);
                }
                if (this.Map != null)
                {
                    Map.AddVisual(FoldedBtn, true);
                }
                FoldedBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && FoldedBtn != null)
                {
                    this.Map.RemoveVisual(FoldedBtn);
                }
                FoldedBtn = null;
            }
        }

        /// <summary>
        /// Same pattern for the submap button, driven by ContainSubmap.
        /// </summary>
        public void CheckHasSubmap()
        {
            if (this.ContainSubmap)
            {
                if (SubmapBtn == null)
                {
                    SubmapBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), submap_icon_geometry, null, MindMap.SubmapBtnForeBrush, false);
                    SubmapBtn.BackColor = MindMap.SubmapBtnBackBrush;
                }
                if (this.Map != null)
                {
                    Map.AddVisual(SubmapBtn, true);
                }
                SubmapBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && SubmapBtn != null)
                {
                    this.Map.RemoveVisual(SubmapBtn);
                }
                SubmapBtn = null;
            }
        }

        /// <summary>
        /// Same pattern for the go-to-main-map button, driven by CanGotoMainMap.
        /// </summary>
        public void CheckCanGotoMainMap()
        {
            if (this.CanGotoMainMap)
            {
                if (this.GotoMainMapBtn == null)
                {
                    this.GotoMainMapBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                }
                if (this.Map != null)
                {
                    this.Map.AddVisual(this.GotoMainMapBtn, true);
                }
                this.GotoMainMapBtn.Tag = this;
            }
            else
            {
                if (this.Map != null && this.GotoMainMapBtn != null)
                {
                    this.Map.RemoveVisual(this.GotoMainMapBtn);
                }
                this.GotoMainMapBtn = null;
            }
        }

        /// <summary>
        /// Shows the formula button only on the node the map is currently editing. With no Map
        /// attached it returns at once, leaving both the flag and the button as they were.
        /// </summary>
        public void CheckCanInsertFormula()
        {
            if (this.Map == null)
            {
                return;
            }

            this.CanInsertFormula = this.Map.CurrentEditNode == this;
            if (this.CanInsertFormula)
            {
                if (FormulaBtn == null)
                {
                    FormulaBtn = new VisualButton(new Rect(new Point(0, 0), new Size(formulaWidth, formulaHeight)), submap_icon_geometry, null, MindMap.VisualButtonBrush, false);
                }
                Map.AddVisual(FormulaBtn, true);
                FormulaBtn.Tag = this;
            }
            else
            {
                if (FormulaBtn != null)
                {
                    this.Map.RemoveVisual(FormulaBtn);
                }
                FormulaBtn = null;
            }
        }

        /// <summary>
        /// Clamps the content size to the minimums and pads it by the margins on both sides. It
        /// then sets ContentRect to that padded size and grows the total size by the fold button.
        /// Example: content 30x10, margin (8,4) and a left fold button in horizontal layout. The
        /// content clamps to 50x20 and pads to 66x28, ContentRect moves to Location.X+13, and the
        /// result is 79x28.
        /// </summary>
        public Size CalculateTotalSize(Size contentSize)
        {
            Size totalSize = new Size(0, 0);

            m_contentSize = new Size(Math.Max(_minWidth, contentSize.Width), Math.Max(_minHeight, contentSize.Height));

            //(文字或图片) 周边留白都是margin.X,margin.Y
            totalSize = new Size(m_contentSize.Width + margin.X * 2, m_contentSize.Height + margin.Y * 2);
            ContentRect = new Rect(Location, totalSize);

            if (FoldedBtn != null)
            {
                // In vertical layout only the height grows and ContentRect stays at Location,
                // because the button goes below the content.
                if (NodeModel.MapModel.LayoutType == PageLayoutType.VertiLayout)
                {
                    totalSize.Height = totalSize.Height + FoldedBtn.Size.Height;
                }
                else
                {
                    if (this.FoldBtnPosition == Node.FoldBtnPosition.Left)
                    {
                        // Only the left position shifts ContentRect. For the right position the
                        // extra width lies after the content.
                        this.ContentRect = new Rect(new Point(Location.X + FoldedBtn.Size.Width, Location.Y), this.ContentRect.Size);
                    }
                    totalSize.Width = totalSize.Width + FoldedBtn.Size.Width;
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Hook called at the end of calculateContentRect so subclasses can update hit areas
        /// whenever ContentRect moves. It does nothing here.
        /// </summary>
        protected virtual void ConfigTrackArea()
        {

        }

        /// <summary>
        /// Copies each icon geometry from the Map the first time one is available, then applies the
        /// icons to whichever buttons exist. The fold button is made round (radius half its width)
        /// and its check state is synced with Folded, choosing between the shrink and enlarge
        /// geometries.
        /// </summary>
        public void ConfigGeometry()
        {
            if (this.Map != null)
            {
                if (this.shrink_icon_geometry == null)
                {
                    shrink_icon_geometry = this.Map.Shrink_icon_geometry;
                }

                if (this.enlarge_icon_geometry == null)
                {
                    enlarge_icon_geometry = this.Map.Enlarge_icon_geometry;
                }

                if (this.submap_icon_geometry == null)
                {
                    submap_icon_geometry = this.Map.Submap_icon_geometry;
                }

                if (this.gotoMainMap_icon_geometry == null)
                {
                    gotoMainMap_icon_geometry = this.Map.GotoMainMap_icon_geometry;
                }

                if (this.formula_icon_geometry == null)
                {
                    formula_icon_geometry = this.Map.Formula_icon_geometry;
                }
            }

            if (this.m_foldBtn != null)
            {
                this.m_foldBtn.CornerRadius = this.m_foldBtn.Size.Width / 2;
                this.m_foldBtn.DefaultGeometry = this.shrink_icon_geometry;
                this.m_foldBtn.CheckedGeometry = this.enlarge_icon_geometry;
                this.m_foldBtn.SetCheckState(this.Folded);
            }

            if (this.SubmapBtn != null)
            {
                this.SubmapBtn.DefaultGeometry = this.submap_icon_geometry;
                this.SubmapBtn.Render();
            }

            if (this.FormulaBtn != null)
            {
                this.FormulaBtn.DefaultGeometry = this.formula_icon_geometry;
                this.FormulaBtn.Render();
            }

           
            if (this.GotoMainMapBtn != null)
            {
                this.GotoMainMapBtn.CornerRadius = this.GotoMainMapBtn.Size.Width / 2;
                this.GotoMainMapBtn.DefaultGeometry = this.gotoMainMap_icon_geometry;
                this.GotoMainMapBtn.Render();
            }

        }

        /// <summary>
        /// 绘制
        /// </summary>
        public virtual void Render(bool renderEditor = true)
        {
            // Button positions are computed before geometries are applied. Each config*Location
            // call rederives Size and ContentRect from the current ContentRect size, so their
            // order does not change the result.
            configFoldBtnLocation();
            this.configSubmapBtn_GotoMainBtnLocation();
            configFormulaBtnLocation();

            this.ConfigGeometry();
        }

        /// <summary>
        /// 选择当前以及当前节点下的所有子节点，主要用于框选
        /// </summary>
        /// <returns>所有选择的标准节点</returns>
        public List<MindBaseNode> SelectAllNodes()
        {
            // Marks this node and every descendant as selected, including nodes under folded
            // parents. Returns them in pre-order with this node first.
            List<MindBaseNode> nodes = new List<MindBaseNode>();
            this.Select();
            nodes.Add(this);

            foreach (MindBaseNode correlateNode in ChildNodes)
            {
                nodes.AddRange(correlateNode.SelectAllNodes());
            }

            return nodes;
        }

        /// <summary>
        /// Draws this node's buttons into the given context, then the optional page badge, then
        /// recurses into children unless the node is folded or NeedCut is set.
        /// </summary>
        public virtual void RenderInContext(DrawingContext context)
        {

            this.ConfigGeometry();

            if (FoldedBtn != null)
            {
                configFoldBtnLocation();
                FoldedBtn.RenderInContext(context, Folded);
            }
            else
            {
                // When view children exist but no fold button does, one is created here so the
                // drawn output still shows it. The root (ParentNode null) never gets one. This
                // test uses view children, while CheckHasChildren tests model children.
                if (ChildNodes.Count > 0 && ParentNode != null)
                {
                    FoldedBtn = new VisualButton(new Rect(new Point(0, 0), new Size(foldBtnSize, foldBtnSize)), shrink_icon_geometry, enlarge_icon_geometry, MindMap.VisualButtonBrush, Folded);

                    configFoldBtnLocation();

                    FoldedBtn.RenderInContext(context, Folded);
                }
            }

            configSubmapBtn_GotoMainBtnLocation();
            if (SubmapBtn != null)
            {
                SubmapBtn.RenderInContext(context, false);
            }

            if (GotoMainMapBtn != null)
            {
                GotoMainMapBtn.RenderInContext(context, false);
            }

            if (this.NeedCut)
            {
                FormulaTextEditor.Drawer.MaterialDrawer drawer = WPFMindControls.Render.NodeRender.GetInstance().MaterialDrawer;
                Typeface updateTypeFace = WPFMindControls.Render.NodeRender.GetInstance().DefaultDrawer.Typeface;

                // The badge text is the label string followed by PrintPageIndex at size 12. Each
                // measured size is truncated and padded by 1, and the width gets 12 more for side
                // padding. Example: text measuring 57.3x15.9 gives a 70x16 box, and the pill is 70
                // wide and 22 high.
                FormattedText ft = new FormattedText("跳至页码" + this.PrintPageIndex.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, updateTypeFace, 12, Brushes.White);
                double ptSelectionHeight = (int)(ft.Height) + 1;
                double ptSelectionWidth = (int)(ft.Width) + 1 + 12;


                double height = ptSelectionHeight + 6;

                Rect rect = new Rect();

                if (this.Map != null)
                {
                    // The badge goes beside the content on the fold-button side, vertically
                    // centered on it for Left and Right. For Bottom and any other value it is
                    // centered horizontally, 2 below the content. If Map is null the rect stays
                    // empty at (0,0,0,0).
                    switch (_foldBtnPosition)
                    {
                        case FoldBtnPosition.Left:
                            rect = new Rect((int)(ContentRect.Location.X - ptSelectionWidth),
                               (int)(ContentRect.Location.Y - (height - ContentRect.Height) / 2), ptSelectionWidth, height);
                            break;
                        case FoldBtnPosition.Right:
                            rect = new Rect((int)(ContentRect.Right),
                               (int)(ContentRect.Location.Y - (height - ContentRect.Height) / 2), ptSelectionWidth, height);
                            break;
                        case FoldBtnPosition.Bottom:
                            rect = new Rect((int)(ContentRect.Location.X - (ptSelectionWidth - ContentRect.Width) / 2),
                         (int)(ContentRect.Bottom + 2), ptSelectionWidth, height);
                            break;
                        default:
                            rect = new Rect((int)(ContentRect.Location.X - (ptSelectionWidth - ContentRect.Width) / 2),
                         (int)(ContentRect.Bottom + 2), ptSelectionWidth, height);
                            break;
                    }
                }
                // The guidelines snap the badge edges to device pixels. The pushed set is popped
                // after the text is drawn, so later drawing is not affected.
                context.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));


                // A dark background with alpha 200 of 255. It is frozen because it is not changed
                // after creation.
                SolidColorBrush ptSelectionBackBrush = new SolidColorBrush(Color.FromArgb(200, 51, 51, 51));
                if (ptSelectionBackBrush.CanFreeze)
                {
                    ptSelectionBackBrush.Freeze();
                }
                // A corner radius of half the height gives fully rounded ends. The text is then
                // drawn 6 in from the left and 3 down, matching the padding added above.
                drawer.DrawRoundedRectangle(rect, height / 2, ptSelectionBackBrush, null, context);


                Point fmlaTextDrawLoation = new Point(rect.X + 6, rect.Y + 3);
                context.DrawText(ft, fmlaTextDrawLoation);
                context.Pop();
            }


            // A NeedCut node ends drawing at itself: its page badge stands in for its subtree.
            if (!Folded && !this.NeedCut)
            {
                foreach (MindBaseNode child in ChildNodes)
                {
                    child.RenderInContext(context);
                }
            }
        }

        /// <summary>
        /// Renders this node, then every visible descendant. Recursion stops at folded nodes, so
        /// their children are not rendered.
        /// </summary>
        public virtual void RenderRecursive()
        {
            this.Render();
            if (ChildNodes.Count > 0 && !Folded)
            {
                foreach (MindBaseNode child in ChildNodes)
                {
                    child.RenderRecursive();
                }
            }
        }

        /// <summary>
        /// 被点击时发生，一般由Map触发
        /// </summary>
        public virtual void OnClick()
        {

        }

        /// <summary>
        /// 选择此节点
        /// </summary>
        public virtual void Select()
        {
            Selected = true;
        }

        /// <summary>
        /// 取消选择
        /// </summary>
        public virtual void UnSelect()
        {
            Selected = false;
        }

        /// <summary>
        /// 鼠标悬停
        /// </summary>
        public virtual void Hover()
        {
            Hovered = true;
        }

        /// <summary>
        /// 鼠标移出
        /// </summary>
        public virtual void UnHover()
        {
            Hovered = false;
        }

        /// <summary>
        /// Records the pre-change snapshot, then inserts the model under this node's model at
        /// nodeIndex unless it is already a sub-model, so a second call with the same model inserts
        /// nothing. The modify-state check here always passes the Local database type. Map must be
        /// set because the repository is built from Map.DatabaseType.
        /// </summary>
        protected void AddChildNodeModel(NodeModel newNodeModel, NodeIndex nodeIndex = null)
        {
            var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });

            NodeRepository nodeRep = new NodeRepository(this.Map.DatabaseType);
            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                    if (!NodeModel.SubNodeModels.Contains(newNodeModel))
                    {
                        nodeRep.AddSubModel(newNodeModel, nodeIndex, false, NodeModel);
                    }

                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, DatabaseType.Local, ModifyPriority.Medium);
                }, null);

            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                }, null);
        }

        /// <summary>
        /// Attaches a view node: sets its ParentNode and inserts it into ChildNodes at
        /// nodeIndex.TotalIndex when that index is in range, otherwise appends. Example: with 3
        /// children, TotalIndex 5 or -1 both append at position 3. Errors are published as messages
        /// and not rethrown.
        /// </summary>
        public void AddChildNode(MindBaseNode node, NodeIndex nodeIndex = null, bool needCheck = true)
        {
            try
            {
                if (ChildNodes == null)
                {
                    ChildNodes = new List<MindBaseNode>();
                }

                if (LeftChildren == null)
                {
                    LeftChildren = new List<MindBaseNode>();
                }

                if (RightChildren == null)
                {
                    RightChildren = new List<MindBaseNode>();
                }
                node.ParentNode = this;

                if (nodeIndex != null)
                {
                    if (nodeIndex.TotalIndex >= 0 && nodeIndex.TotalIndex < ChildNodes.Count)
                    {
                        ChildNodes.Insert(nodeIndex.TotalIndex, node);
                    }
                    else
                    {
                        ChildNodes.Add(node);
                    }

                    // Only the root tracks sides, so the right index is used only there.
                    // ValidateSubNodes, run when needCheck is true, then rebuilds both side lists
                    // from the model IDs.
                    if (ParentNode == null)
                    {
                        if (nodeIndex.RightIndex >= 0 && nodeIndex.RightIndex < RightChildren.Count)
                        {
                            RightChildren.Insert(nodeIndex.RightIndex, node);
                        }
                        else
                        {
                            RightChildren.Add(node);
                        }
                    }

                }
                else
                {
                    ChildNodes.Add(node);
                }

                if (needCheck)
                {
                    this.ValidateSubNodes();
                }
                CheckHasChildren();
            }
            catch (Exception exc)
            {
                var mesg = new TrackedMessage("添加子节点时出错！", MessageType.Error, exc);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mesg);
            }
        }


        /// <summary>
        /// 校验左分支 右分支内节点数 并调整  以后可在此方法叠加各种数据验证代码
        /// </summary>
        public void ValidateSubNodes()
        {
            // Repairs the root's LeftNodeIDs and RightNodeIDs so each sub-model ID is listed once
            // on exactly one side, then rebuilds LeftChildren and RightChildren from those IDs.
            // Non-root nodes and nodes without view children return early, keeping their side
            // lists. The snapshot is taken before any repair so a resulting save is recorded
            // against the earlier state.
            var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);

            if (ChildNodes == null || ChildNodes.Count == 0)
            {
                return;
            }

            //只有根节点区分左右分支
            if (NodeModel.ParentNodeModel!=null)
            {
                return;
            }

            // The side lists are rebuilt from scratch, so they always follow the order of the ID
            // lists.
            LeftChildren = new List<MindBaseNode>();
            RightChildren = new List<MindBaseNode>();

            //存储数据验证时 挂载修复
            bool check_result_flag_repair = false;

            //添加  作为左右子节点的验证 


            //保存同时存在于左右子节点列表的节点ID
            List<string> mustBeRemove_rightAndLeft_ChildNodeIDList = new List<string>();

            //保存 不存在节点的 左右子节点节点ID 
            List<string> nodeNoExist_rightOrLeft_ChildNodeIDList = new List<string>();

            //重复元素移除
            List<string> rightNodeList = NodeModel.RightNodeIDs.Distinct().ToList();// NodeModel.RightNodeIDs.Distinct() be ordered collection

            //移除重复的 右节点
            if (rightNodeList.Count != NodeModel.RightNodeIDs.Count)
            {
                // Distinct keeps the first occurrence of each ID in order: ["a","b","a"] becomes
                // ["a","b"], and the repair flag is set.
                NodeModel.RightNodeIDs = new ObservableCollection<string>(rightNodeList);
                check_result_flag_repair = true;
            }

            //重复元素移除
            List<string> leftNodeList = NodeModel.LeftNodeIDs.Distinct().ToList();// NodeModel.LeftNodeIDs.Distinct() be ordered collection

            //移除重复的 左节点
            if (leftNodeList.Count != NodeModel.LeftNodeIDs.Count)
            {
                NodeModel.LeftNodeIDs = new ObservableCollection<string>(leftNodeList);
                check_result_flag_repair = true;
            }

            //添加 移除不存在 左右子节点的处理
            foreach (var rightItemID in NodeModel.RightNodeIDs)
            {
                // IDs are collected first and removed in later loops, because removing from a
                // collection while enumerating it would throw. An ID on both sides is dropped only
                // from the left, so the right side keeps it.
                if (!NodeModel.SubNodeIdentifiers.Contains(rightItemID))
                {
                    nodeNoExist_rightOrLeft_ChildNodeIDList.Add(rightItemID);
                }
                if (NodeModel.LeftNodeIDs.Contains(rightItemID))
                {
                    mustBeRemove_rightAndLeft_ChildNodeIDList.Add(rightItemID);
                }
            }

            //添加
            foreach (var leftItemID in NodeModel.LeftNodeIDs)
            {
                if (!NodeModel.SubNodeIdentifiers.Contains(leftItemID))
                {
                    nodeNoExist_rightOrLeft_ChildNodeIDList.Add(leftItemID);
                }
            }

            //同时存在于 左右两个列表的节点
            foreach (var deleteID in mustBeRemove_rightAndLeft_ChildNodeIDList)
            {
                NodeModel.LeftNodeIDs.Remove(deleteID);
                check_result_flag_repair = true;
            }

            //从左右节点De列表中 移除不存在的节点ID
            foreach (var deleteID in nodeNoExist_rightOrLeft_ChildNodeIDList)
            {
                // IDs that no longer name a sub-model are removed from both sides.
                NodeModel.LeftNodeIDs.Remove(deleteID);
                NodeModel.RightNodeIDs.Remove(deleteID);
                check_result_flag_repair = true;
            }

            //左右节点总数不等于节点总数，则需要补齐左右节点列表
            if (NodeModel.LeftNodeIDs.Count + NodeModel.RightNodeIDs.Count != NodeModel.SubNodeIdentifiers.Count)
            {
                foreach (var subModelIdentifier in NodeModel.SubNodeIdentifiers)
                {
                    // A missing ID goes left only when the right side has at least 2 IDs and more
                    // than the left. Example: starting from empty lists with a, b, c, d, e, the
                    // IDs a and b go right, c goes left (2>0), d goes left (2>1), and e goes right
                    // (2 is not more than 2).
                    if (!NodeModel.LeftNodeIDs.Contains(subModelIdentifier) && !NodeModel.RightNodeIDs.Contains(subModelIdentifier))
                    {
                        //右边个数不小于2且大于左边个数时 加到左边
                        if (NodeModel.RightNodeIDs.Count >= 2 && NodeModel.RightNodeIDs.Count > NodeModel.LeftNodeIDs.Count)
                        {
                            NodeModel.LeftNodeIDs.Add(subModelIdentifier);
                        }
                        else
                        {
                            NodeModel.RightNodeIDs.Add(subModelIdentifier);
                        }

                        check_result_flag_repair = true;
                    }
                }
            }


            // Data is saved only when a repair happened, so validating consistent data writes
            // nothing.
            if (check_result_flag_repair)
            {
                DataInstanceManager.DataTransactionChangeAction(
                    () =>
                    {
                        FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });

                        SaveData();

                        if (this.Map != null && this.Map.DatabaseType == DatabaseType.Local)
                        {
                            //持久化 或者设置状态为已改动
                            FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Medium);
                        }

                    }, null);
            }

            //构造左右子节点对应MindBaseNode列表
            foreach (string rightNodeID in NodeModel.RightNodeIDs)
            {
                // View nodes are matched by identifier. An ID with no view node in ChildNodes is
                // skipped, so a side list can be shorter than its ID list.
                MindBaseNode expectNode = ChildNodes.Find((s) => { return s.NodeModel.Identifier.Equals(rightNodeID); });
                if (expectNode != null)
                {
                    RightChildren.Add(expectNode);
                }
            }
            //构造左右子节点对应MindBaseNode列表
            foreach (string leftNodeID in NodeModel.LeftNodeIDs)
            {
                MindBaseNode expectNode = ChildNodes.Find((s) => { return s.NodeModel.Identifier.Equals(leftNodeID); });
                if (expectNode != null)
                {
                    LeftChildren.Add(expectNode);
                }
            }
        }

        /// <summary>
        /// Detaches the node from all three lists and refreshes the fold button. It does not clear
        /// node.ParentNode, change the model or touch the map, and a node not present leaves the
        /// lists unchanged. Exceptions are published and then rethrown.
        /// </summary>
        public void RemoveChildNode(MindBaseNode node)
        {
            try
            {
                ChildNodes.Remove(node);
                LeftChildren.Remove(node);
                RightChildren.Remove(node);
                CheckHasChildren();
            }
            catch (Exception exc)
            {
                var mesg = new TrackedMessage("移除子节点时出错！", MessageType.Error, exc);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mesg);
                throw;
            }
        }

        /// <summary>
        /// Searches direct children first. On a match it deselects the child, detaches it and
        /// removes its whole subtree from the map. Otherwise it recurses into every child, so an ID
        /// anywhere below is found. An unknown ID changes nothing but still refreshes the fold
        /// button.
        /// </summary>
        public void RemoveChildNode(string id)
        {
            try
            {
                foreach (MindBaseNode node in ChildNodes)
                {
                    if (node.NodeModel.Identifier.Equals(id))
                    {
                        node.Selected = false;
                        RemoveChildNode(node);
                        node.RemoveFromMapRecusive();
                        // Returning immediately is required: ChildNodes was just modified, and
                        // continuing the foreach would throw.
                        return;
                    }
                }

                foreach (MindBaseNode node in ChildNodes)
                {
                    node.RemoveChildNode(id);
                }
                CheckHasChildren();
            }
            catch (Exception exc)
            {
                var mesg = new TrackedMessage("移除子节点时出错！", MessageType.Error, exc);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mesg);
                throw;
            }
        }

        /// <summary>
        /// 从所属的MindMap上移除
        /// </summary>
        public virtual void RemoveFromMap()
        {
            // With no Map attached this does nothing.
            this.Map?.RemoveNode(this);
        }

        /// <summary>
        /// 从所有位于的MindMap上递归移除
        /// </summary>
        public virtual void RemoveFromMapRecusive()
        {
            // Removes this node and every descendant from the map, including those under folded
            // nodes. Parent and child links stay intact, so the subtree can be shown again.
            RemoveFromMap();
            foreach (MindBaseNode node in ChildNodes)
            {
                node.RemoveFromMapRecusive();
            }
        }

        /// <summary>
        /// 从MindMap上移除所有子节点
        /// </summary>
        public virtual void RemoveAllChildrenFromMap()
        {
            // Used by folding: every descendant leaves the map while this node stays, and the
            // map's new-node button is hidden as well.
            foreach (MindBaseNode node in ChildNodes)
            {
                node.RemoveFromMapRecusive();
            }
            if(this.Map!=null)
                this.Map.HideNewBtn();
        }

        /// <summary>
        /// 在MindMap上显示
        /// </summary>
        public virtual void Show()
        {
            this.Map?.AddNode(this);
        }

        /// <summary>
        /// Adds only the direct children to the map.
        /// </summary>
        public virtual void ShowChildren()
        {
            foreach (MindBaseNode node in ChildNodes)
            {
                node.Show();
            }
        }

        /// <summary>
        /// Adds each child and descends only through unfolded children, so a subtree that was
        /// folded earlier stays hidden when an ancestor is unfolded.
        /// </summary>
        public virtual void ShowAllChildren()
        {
            foreach (MindBaseNode node in ChildNodes)
            {
                node.Show();
                if (!node.Folded)
                    node.ShowAllChildren();
            }
        }


        /// <summary>
        /// Recomputes the total size from the current ContentRect minus margins, then places
        /// ContentRect and the fold button. It is skipped while ContentRect is smaller than twice
        /// the margins. Example: ContentRect 66x28 with margin (8,4) gives back content 50x20, so
        /// repeated calls keep the same size.
        /// </summary>
        public void configFoldBtnLocation()
        {
            if (FoldedBtn != null)
            {
                if (this.ContentRect.Size.Width >= margin.X * 2)
                {
                    if (this.ContentRect.Size.Height >= margin.Y * 2)
                    {
                        Size = CalculateTotalSize(new Size(this.ContentRect.Size.Width - margin.X * 2, this.ContentRect.Size.Height - margin.Y * 2));

                        calculateContentRect();
                        calculateFoldBtnLocation();
                    }
                }
            }
        }

        /// <summary>
        /// Same size refresh, then places the submap button in the content's top-right corner and
        /// the go-to-main-map button centered just above the content. Example: left 100 and width
        /// 66 give x = 100 + Math.Round(26.5) = 126, since Math.Round rounds halves to even. The
        /// submap button is removed from and re-added to the map on every call.
        /// </summary>
        public void configSubmapBtn_GotoMainBtnLocation()
        {
            if (this.SubmapBtn != null || this.GotoMainMapBtn != null)
            {
                if (this.ContentRect.Size.Width >= margin.X * 2)
                {
                    if (this.ContentRect.Size.Height >= margin.Y * 2)
                    {
                        Size = CalculateTotalSize(new Size(this.ContentRect.Size.Width - margin.X * 2, this.ContentRect.Size.Height - margin.Y * 2));

                        calculateContentRect();

                        if (SubmapBtn != null)
                        {
                            this.Map?.RemoveVisual(SubmapBtn);
                            this.Map?.AddVisual(SubmapBtn, true);
                            this.SubmapBtn.Location = new Point(ContentRect.Right - foldBtnSize, ContentRect.Top);
                        }
                        if (this.GotoMainMapBtn != null)
                        {
                            this.GotoMainMapBtn.Location = new Point(ContentRect.Left + Math.Round((ContentRect.Width - foldBtnSize) / 2), ContentRect.Top - foldBtnSize);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same size refresh, then places the formula button with its left edge margin.X outside
        /// the content and its bottom 2 above the content top. Example: a content top of 50 gives y
        /// = 50 - 15 - 2 = 33.
        /// </summary>
        public void configFormulaBtnLocation()
        {
            if (this.FormulaBtn != null)
            {
                if (this.ContentRect.Size.Width >= margin.X * 2)
                {
                    if (this.ContentRect.Size.Height >= margin.Y * 2)
                    {
                        Size = CalculateTotalSize(new Size(this.ContentRect.Size.Width - margin.X * 2, this.ContentRect.Size.Height - margin.Y * 2));

                        calculateContentRect();

                        this.FormulaBtn.Location = new Point(ContentRect.Left - margin.X, ContentRect.Top - formulaHeight - 2);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the total Size rather than ContentRect. Example with Location (0,0) and Size 79x28:
        /// Left puts the button at (0, Math.Round(7.5) = 8), Right at (66, 8), and Bottom at (33,
        /// 16), 1 below the node's bottom edge. Any other position leaves the button where it was.
        /// FoldedBtn must be non-null.
        /// </summary>
        protected void calculateFoldBtnLocation()
        {
            switch (_foldBtnPosition)
            {
                case FoldBtnPosition.Left:
                    {
                        FoldedBtn.Location = new Point(Location.X, Location.Y + Math.Round((Height - foldBtnSize) / 2));
                        break;
                    }
                case FoldBtnPosition.Right:
                    {
                        FoldedBtn.Location = new Point(Location.X + Width - foldBtnSize, Location.Y + Math.Round((Height - foldBtnSize) / 2));
                        break;
                    }
                case FoldBtnPosition.Bottom:
                    {
                        FoldedBtn.Location = new Point(Location.X + Math.Round((Width - foldBtnSize) / 2), Location.Y + 1 + Height - foldBtnSize);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Keeps the current ContentRect size and only moves it, to Location or foldBtnSize to the
        /// right of it when the fold button is on the left. It always ends by calling
        /// ConfigTrackArea.
        /// </summary>
        public void calculateContentRect()
        {
            if (FoldedBtn == null)
            {
                ContentRect = new Rect(Location, this.ContentRect.Size);
            }
            else
            {

                Point location = new Point(0, 0);
                switch (_foldBtnPosition)
                {

                    case FoldBtnPosition.Left:
                        location = new Point(Location.X + foldBtnSize, Location.Y);
                        break;

                    case FoldBtnPosition.Right:
                        location = new Point(Location.X, Location.Y);
                        break;

                    case FoldBtnPosition.Bottom:
                        location = new Point(Location.X, Location.Y);
                        break;
                    default:
                        location = new Point(Location.X, Location.Y);
                        break;
                }
                ContentRect = new Rect(location, this.ContentRect.Size);
            }

            ConfigTrackArea();
        }

        //子图标类节点的级数-2; --作废
        public int GetNodeType()
        {
            // Counts ancestors up to a cap of 2: the root gives 0, its children 1, and everything
            // deeper 2. Label nodes return 3 at any depth. AddNewTextNode relies on 0 meaning the
            // root.
            int lv = 0;
            var tempParent = this.NodeModel.ParentNodeModel;
            while (tempParent != null && lv < 2)
            {
                lv++;
                tempParent = tempParent.ParentNodeModel;
            }
            if (this.NodeModel.NodeType == MMNodeType.Label)
            {
                lv = 3;
            }
            return lv;
        }

        public int GetNodeLevel()
        {
            // Depth without a cap through model parents: the root is 0 and a great-grandchild is
            // 3.
            int lv = 0;
            var tempParent = this.NodeModel.ParentNodeModel;
            while (tempParent != null)
            {
                lv++;
                tempParent = tempParent.ParentNodeModel;
            }
            return lv;
        }

        /// <summary>
        /// Wraps setFoldState(true) in a transaction with the snapshot taken first, passing the
        /// refresh and save flags through. The modify-state check runs only for local databases.
        /// </summary>
        public void FoldSelf(bool needRefreshMap = true, bool needSaveData = true)
        {
            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                    var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
                    FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });


                    setFoldState(true, needRefreshMap, needSaveData);

                    if (this.Map != null && this.Map.DatabaseType == DatabaseType.Local)
                    {
                        //持久化 或者设置状态为已改动
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Medium);
                    }
                }, null);
        }

        /// <summary>
        /// Mirror of FoldSelf that calls setFoldState(false), with the same snapshot and
        /// modify-check steps.
        /// </summary>
        public void UnfoldSelf(bool needRefreshMap = true, bool needSaveData = true)
        {
            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                    var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
                    FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });



                    setFoldState(false, needRefreshMap, needSaveData);

                    if (this.Map != null && this.Map.DatabaseType == DatabaseType.Local)
                    {
                        //持久化 或者设置状态为已改动
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Medium);
                    }

                }, null);
        }

        /// <summary>
        /// Delegates to setAllChildrenFoldState with fold true.
        /// </summary>
        public void FoldAllChildren(bool needRefreshMap = true, bool needSaveData = true)
        {
            if (needSaveData)
            {
                setAllChildrenFoldState(true, needRefreshMap, needSaveData);
            }
            else
            {
                setAllChildrenFoldState(true, needRefreshMap, needSaveData);
            }
        }

        /// <summary>
        /// Delegates to setAllChildrenFoldState with fold false.
        /// </summary>
        public void UnFoldAllChildren(bool needRefreshMap = true, bool needSaveData = true)
        {
            if (needSaveData)
            {
                setAllChildrenFoldState(false, needRefreshMap, needSaveData);
            }
            else
            {
                setAllChildrenFoldState(false, needRefreshMap, needSaveData);
            }
        }

        /// <summary>
        /// The root is always forced unfolded. Descendants are removed from or added to the map
        /// only when the state actually changes, so repeating a fold does not remove them twice.
        /// The refresh and save still run on every call when requested, and the refresh needs a
        /// Map.
        /// </summary>
        private void setFoldState(bool fold, bool needRefreshMap = true, bool needSaveData = true)
        {
            if (ParentNode == null)
            {
                fold = false;
            }
            if (Folded != fold)
            {
                Folded = fold;
                if (fold)
                {
                    RemoveAllChildrenFromMap();
                }
                else
                {
                    ShowAllChildren();
                }
            }

            if (needRefreshMap)
            {
                this.Map.RenderWithFocusNode(this);
            }

            if (needSaveData)
            {
                // Folded rather than fold is saved, so a root always stores false even when
                // folding was requested.
                NodeModel.HideSubNode = Folded;
                this.SaveData();
            }

        }

        /// <summary>
        /// Processes the subtree depth-first, children before this node, with map refresh turned
        /// off below. Nodes without view children are never changed, so only nodes with children
        /// fold. The root is never folded and only triggers the refresh. Each node with children
        /// opens its own transaction around the work.
        /// </summary>
        private void setAllChildrenFoldState(bool fold, bool needRefreshMap = true, bool needSaveData = true)
        {
            if (ChildNodes.Count > 0)
            {
                DataInstanceManager.DataTransactionChangeAction(
                    () =>
                    {
                        foreach (MindBaseNode node in ChildNodes)
                        {
                            node.setAllChildrenFoldState(fold, false, needSaveData);
                        }

                        if (ParentNode != null)
                        {
                            setFoldState(fold, needRefreshMap, needSaveData);
                        }
                        else
                        {
                            if (needRefreshMap)
                            {
                                this.Map.RenderWithFocusNode(this);
                            }
                        }

                    }, null);
            }
        }

        /// <summary>
        /// Clears Folded on every non-root node in the subtree without touching the map or the
        /// models' HideSubNode.
        /// </summary>
        public void UnFoldState()
        {
            if (NodeModel.ParentNodeModel != null)
                Folded = false;
            foreach (MindBaseNode childNode in ChildNodes)
            {
                childNode.UnFoldState();
            }
        }

        /// <summary>
        /// Reapplies each model's HideSubNode across the subtree, adding or removing descendants on
        /// the map as needed, without rendering or saving.
        /// </summary>
        public void ReloadFoldState()
        {
            if (NodeModel.ParentNodeModel != null)
                setFoldState(NodeModel.HideSubNode, false, false);

            foreach (MindBaseNode childNode in ChildNodes)
            {
                childNode.ReloadFoldState();
            }
        }

        /// <summary>
        /// 界面接口区域
        /// </summary>
        /// <returns></returns>
        public virtual Rect GetInterfaceRect()
        {
            // Example: a 106x46 hover rect with a new-node button 20 wide gives a 106x66 rect. The
            // height grows by the button's width.
            var hoverRect = this.GetHoverRect();
            //hover区域+ add按钮区域
            return new Rect(hoverRect.Location, new Size(hoverRect.Width, hoverRect.Height + this.Map.GetNewBtnSize().Width));
        }

        /// <summary>
        /// Returns the union of the node box (Location and Size) and the fold-button box, or just
        /// ContentRect when there is no fold button. Example: node (0,0) 79x28 with the button at
        /// (0,8) 13x13 gives (0,0,79,28).
        /// </summary>
        public virtual Rect GetTotalRect()
        {
            if (FoldedBtn != null)
            {
                var left = Math.Min(Location.X, FoldedBtn.Location.X);
                var right = Math.Max(Location.X + Width, FoldedBtn.Location.X + FoldedBtn.Size.Width);

                var top = Math.Min(Location.Y, FoldedBtn.Location.Y);
                var bottom = Math.Max(Location.Y + Height, FoldedBtn.Location.Y + FoldedBtn.Size.Height);

                return new Rect(left, top, right - left, bottom - top);
            }
            return ContentRect;
        }

        /// <summary>
        /// 移动节点位置
        /// </summary>
        /// <param name="targetParentNode"></param>
        /// <param name="nodeIndex"></param>
        public void MoveToParentNode(MindBaseNode targetParentNode, NodeIndex nodeIndex, bool needSaveData = true)
        {
            // Only reordering within the current parent is done here. Any other target returns
            // without a change.
            if (targetParentNode != ParentNode)
            {
                return;
            }

            DataInstanceManager.DataTransactionChangeAction(
            () =>
            {
                if (needSaveData)
                {
                    NodeRepository rep = new NodeRepository(this.Map.DatabaseType);
                    // The repository move comes first, then the view node is reinserted.
                    // needSaveData also serves as needCheck, so a move without saving skips
                    // revalidating the side lists.
                    rep.MoveToParentModel(targetParentNode.NodeModel, nodeIndex, false, NodeModel);
                }
                ParentNode.InsertChildNodeAtIndex(this, nodeIndex, needSaveData);

            }, null);
            this.HasChangeIndex = true;
        }

        /// <summary>
        /// Removes and then adds, so the node is never listed twice. RemoveChildNode leaves
        /// ParentNode set, and AddChildNode sets it again to this node.
        /// </summary>
        private void InsertChildNodeAtIndex(MindBaseNode node, NodeIndex nodeIndex, bool needCheck)
        {
            this.RemoveChildNode(node);
            this.AddChildNode(node, nodeIndex, needCheck);
        }

        /// <summary>
        /// Looks up the moving node, its current parent and the new parent by identifier from the
        /// map root. It moves the model in the repository, then moves the view node.
        /// RemoveChildNode(id) also takes the subtree off the map, and ShowAllChildren on the
        /// unfolded new parent puts it back. The new parent is unfolded only through the Folded
        /// property, so HideSubNode is not saved here.
        /// </summary>
        public void ChangeParent(NodeModel parentNodeModel, NodeIndex nodeIndex)
        {
            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                    NodeRepository rep = new NodeRepository(this.Map.DatabaseType);

                    MindBaseNode childNode = this.Map.RootNode.GetNodeFromNodeTree(NodeModel.Identifier);
                    MindBaseNode parentNode = this.Map.RootNode.GetNodeFromNodeTree(NodeModel.ParentIdentifier);
                    MindBaseNode newParentNode = this.Map.RootNode.GetNodeFromNodeTree(parentNodeModel.Identifier);

                    rep.RemoveSubModel(childNode.NodeModel, childNode.NodeModel.ParentNodeModel);
                    rep.AddSubModel(childNode.NodeModel, nodeIndex, parentNodeModel);
                    parentNode.RemoveChildNode(childNode.NodeModel.Identifier);
                    newParentNode.AddChildNode(childNode, nodeIndex);
                    newParentNode.Folded = false;
                    newParentNode.ShowAllChildren();

                    // A MindNormalNode refreshes its color information through configColorInfo
                    // after the move.
                    if (this is MindNormalNode)
                    {
                        (this as MindNormalNode).configColorInfo();
                    }

                    this.Map.RenderWithFocusNode(newParentNode);
                }, null);
        }

        /// <summary>
        /// Returns this node unless one of its ancestors is in nodes, in which case it returns
        /// null. Whether this node itself is in the list does not matter. Example: for a selection
        /// of A and a child of A, the child gives null and A gives A.
        /// </summary>
        public MindBaseNode GetNodeFromCopyNode(List<MindBaseNode> nodes)
        {
            return GetNodeFromCopyNode(nodes, ParentNode, this);
        }
        /// <summary>
        /// Walks the ancestor chain recursively. Reaching the root with no match returns
        /// currentNode.
        /// </summary>
        private MindBaseNode GetNodeFromCopyNode(List<MindBaseNode> nodes, MindBaseNode parentNode, MindBaseNode currentNode)
        {
            if (parentNode != null)
            {
                if (nodes.Contains(parentNode))
                {
                    return null;
                }
                else
                {
                    return GetNodeFromCopyNode(nodes, parentNode.ParentNode, currentNode);
                }
            }
            return currentNode;
        }

        /// <summary>
        /// 复制到剪贴板
        /// </summary>
        public void CopyToPasteBoard()
        {
            // Puts a repository copy of this node's model on the default paste board as its only
            // entry.
            NodeRepository rep = new NodeRepository(this.Map.DatabaseType);
            NodeModel copyNodeModel = rep.CopyNodeModel(NodeModel);
            List<NodeModel> nodes = new List<NodeModel>();
            nodes.Add(copyNodeModel);
            PasteBoard.DefaultPasteBoard().AddNodeModels(nodes);
        }

        /// <summary>
        /// 粘贴model
        /// </summary>
        /// <param name="newModel"></param>
        public async void PasteModel(NodeModel newModel, bool fresh)
        {


            // Attaches newModel under this node, moves its content maps under this node's map and
            // workspace, loads a view subtree for it and saves, inside an explicit transaction
            // that ends on both success and failure. Failures are published as messages. The
            // refresh and image loading after the try run in both cases. As an async void method
            // it returns to its caller at the first incomplete await.
            var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);

            MapModel mapModel = NodeModel.MapModel;
            // The pasted model takes this node's map before the repository insert.
            newModel.MapModel = NodeModel.MapModel;
            newModel.MapIdentifier = NodeModel.MapIdentifier;
            DataInstanceManager.BeginTransaction();
            try
            {
                NodeRepository nodeRep = new NodeRepository(this.Map.DatabaseType);
                MapRepository mapRep = new MapRepository(this.Map.DatabaseType);
                nodeRep.AddSubModel(newModel, null, false, NodeModel);

                // Content maps found in the pasted subtree are placed under this map, moved into
                // its workspace, and saved one by one.
                List<MapModel> contentMaps = nodeRep.GetAllChildMapModels(newModel);
                foreach (MapModel map in contentMaps)
                {
                    mapRep.AddSubModel(map, false, mapModel);
                    map.WorkSpaceIdentifier = mapModel.WorkSpaceIdentifier;
                    map.WorkSpaceModel = mapModel.WorkSpaceModel;
                    mapRep.SaveData(map);
                }

                // LoadNodeData builds the view nodes for the pasted model, and AddChildNode
                // without an index appends the result.
                MindBaseNode copyNode = await this.Map.LoadNodeData(newModel, true);
                this.AddChildNode(copyNode, null);
                // This map is written to the database only when it gained content maps.
                if (contentMaps.Count > 0)
                {
                    mapRep.SaveToDatabase(mapModel);
                }


                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });
                this.SaveData();
                nodeRep.SaveData(newModel);


                if (this.Map != null && this.Map.DatabaseType == DatabaseType.Local)
                {
                    //持久化 或者设置状态为已改动
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Medium);
                }


                DataInstanceManager.EndTransaction(null);
            }
            catch (Exception exc)
            {
                DataInstanceManager.EndTransaction(null);
                var mesg = new TrackedMessage("粘贴节点出错", MessageType.Error, exc);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mesg);
            }

            if (fresh)
            {
                this.Map.RenderWithFocusNode(this);
            }
            this.Map.loadNodeImage();
        }

        /// <summary>
        /// 取消粘贴
        /// </summary>
        /// <param name="newModel"></param>
        public void UnpasteModel(NodeModel newModel, bool fresh)
        {
            // Reverses a paste in one transaction: it deletes the pasted subtree's content maps,
            // deletes the model, removes the view node and its subtree from the map, and saves the
            // map. The parent model is captured up front, and when it is null the snapshot and
            // modify check are skipped.
            NodeModel parentNode = NodeModel;
            DataInstanceManager.DataTransactionChangeAction(
                () =>
                {
                    if (parentNode != null)
                    {
                        var preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(parentNode);
                        FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(parentNode?.MapModel, new List<NodeModel>() { preModifiedNodeModel });
                    }

                    NodeRepository nodeRep = new NodeRepository(this.Map.DatabaseType);
                    MapRepository mapRep = new MapRepository(this.Map.DatabaseType);
                    List<MapModel> contentMaps = nodeRep.GetAllChildMapModels(newModel);
                    MapModel mapModel = newModel.MapModel;
                    foreach (MapModel map in contentMaps)
                    {
                        mapRep.DeleteSubModel(map, false, false, mapModel);
                    }
                    // The model is deleted from the database before the view node is removed from
                    // the tree, all in one transaction. The pre-modified snapshot is taken from
                    // this node, the pasted model's parent.
                    nodeRep.Delete(newModel.ParentNodeModel, newModel);
                    this.RemoveChildNode(newModel.Identifier);

                    mapRep.SaveData(mapModel);

                    if (parentNode != null && this.Map != null)
                    {
                        //持久化 或者设置状态为已改动
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(parentNode?.MapModel, this.Map.DatabaseType, ModifyPriority.Medium);
                    }

                }, null);

            if (fresh)
            {
                this.Map.RenderWithFocusNode(this);
            }
        }

        /// <summary>
        /// Returns true when the paste is handled: a label node, a clipboard bitmap, or a non-empty
        /// file list. Returns false when the paste board's valid type is not System, when the
        /// clipboard holds neither format, or when an exception is caught.
        /// </summary>
        public bool PasteSystemClipBoradImage()
        {
            if (this.NodeModel.NodeType == MMNodeType.Label)
            {
                if (this.Map != null)
                {
                    this.Map.ShowWarning("无法粘贴至标注节点");
                }
                // Label nodes return true after showing a warning, so callers treat the paste
                // as handled and do not try anything else.
                return true;
            }

            if (PasteBoard.DefaultPasteBoard().VaildPasteType == CurrentVaildPasteType.System)
            {
                try
                {
                    System.Windows.Forms.IDataObject iData = System.Windows.Forms.Clipboard.GetDataObject();
                    if (iData.GetDataPresent(System.Windows.DataFormats.Bitmap))
                    {
                        System.Drawing.Bitmap imageBitmap = (System.Drawing.Bitmap)iData.GetData(System.Windows.DataFormats.Bitmap);
                        // The GDI bitmap is converted to a WPF BitmapImage through a PNG stream
                        // before one image node is created.
                        BitmapImage image = BitmapToBitmapImage(imageBitmap);
                        this.Map.NewImageNode(this, image);

                        return true;
                    }
                    else if (iData.GetDataPresent(System.Windows.DataFormats.FileDrop))
                    {
                        // Creates one image node per non-empty name, in clipboard order. A list
                        // holding only empty names still counts as handled.
                        String[] filenames = (String[])iData.GetData(System.Windows.DataFormats.FileDrop);
                        if (filenames != null && filenames.Length > 0)
                        {
                            foreach (String fname in filenames)
                            {
                                if (!string.IsNullOrEmpty(fname))
                                {
                                    BitmapImage image = new BitmapImage(new Uri(fname, UriKind.RelativeOrAbsolute));
                                    if (image != null)
                                    {
                                        this.Map.NewImageNode(this, image);
                                    }
                                }
                            }

                            return true;
                        }
                    }
                    else
                    {
                        TrackedMessage message = new TrackedMessage("The data in system clipboard is not Bitmap or FileDrop format !", MessageType.Warning);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    }
                }
                catch (Exception exc)
                {
                    var mesg = new TrackedMessage("Paste image from clipboard exception catched ！", MessageType.Error, exc);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(mesg);
                }
            }

            return false;
        }

        /// <summary>
        /// Encodes the bitmap as PNG into a memory stream and uses that stream as the image source.
        /// The stream position is reset to 0 because Save leaves it at the end, where decoding
        /// would find no data.
        /// </summary>
        public BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            MemoryStream ms = new MemoryStream();

            bitmap.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Returns null for the root. Otherwise it reports positions in the parent's left, right
        /// and full child lists, with -1 where the node is absent. Example: root children [a,b,c]
        /// with left [b] and right [a,c] give (-1, 1, 2) for c.
        /// </summary>
        public NodeIndex GetNodeIndex()
        {
            if (ParentNode == null)
            {
                return null;
            }

            int leftIndex = -1;
            int rightIndex = -1;

            int index = -1;

            if (ParentNode.LeftChildren.Contains(this))
            {
                leftIndex = ParentNode.LeftChildren.IndexOf(this);
            }
            if (ParentNode.RightChildren.Contains(this))
            {
                rightIndex = ParentNode.RightChildren.IndexOf(this);
            }

            index = ParentNode.ChildNodes.IndexOf(this);

            NodeIndex nodeIndex = new NodeIndex(leftIndex, rightIndex, index);
            return nodeIndex;

        }



        /// <summary>
        /// 遍历树获取该节点（是否包含该节点）
        /// </summary>
        /// <param name="node"></param>
        public bool NodeTreeContainNode(MindBaseNode node)
        {
            // Matches by reference among descendants only, so a node passed to itself gives false.
            foreach (MindBaseNode childNode in ChildNodes)
            {
                if (childNode == node)
                {
                    return true;
                }
                else
                {
                    bool result = childNode.NodeTreeContainNode(node);
                    if (result)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 遍历树获取该节点（指定Idenitifier）
        /// </summary>
        /// <param name="identifier"></param>
        public MindBaseNode GetNodeFromNodeTree(string identifier)
        {
            // Depth-first pre-order search by identifier string, including this node. Returns null
            // when nothing matches.
            if (this.NodeModel.Identifier.Equals(identifier))
            {
                return this;
            }
            foreach (MindBaseNode childNode in ChildNodes)
            {
                MindBaseNode targetNode = childNode.GetNodeFromNodeTree(identifier);
                if (targetNode != null)
                {
                    return targetNode;
                }
            }
            return null;
        }

        public virtual Rect GetHoverRect()
        {
            return getBorderRect(_hoverGap);
        }

        public virtual void SaveData()
        {
            // Requires Map, because the repository is chosen by the map's database type.
            NodeRepository rep = new NodeRepository(this.Map.DatabaseType);
            rep.SaveToDatabase(NodeModel);
        }


        public void ClearAllCustomAppearance()
        {
            // Resets this node and its direct children only. Grandchildren keep their custom
            // appearance, and nothing is saved here.
            this.ClearCustomAppearance();

            foreach (MindBaseNode child in this.ChildNodes)
            {
                child.ClearCustomAppearance();
            }
        }

        private void ClearCustomAppearance()
        {
            // Colors and the font name become null, style and size 0, and alignment Unknown.
            NodeModel.ContentColor = null;
            NodeModel.BorderColor = null;
            NodeModel.TextColor = null;
            NodeModel.FontName = null;
            NodeModel.FontStyle = 0;
            NodeModel.FontSize = 0;
            NodeModel.Alignment = MMTextAlignment.Unknown;
        }

        protected Rect getBorderRect(double gap)
        {
            // Rect.Inflate grows each side by gap, so the width and height each grow by twice the
            // gap.
            return Rect.Inflate(ContentRect, gap, gap);
        }

        public SolidColorBrush ColorBrushFromString(string colorStr)
        {
            // A null or empty string gives a null brush. Otherwise the hex is parsed by ColorUtil,
            // keeping alpha.
            if (string.IsNullOrEmpty(colorStr))
            {
                return null;
            }
            System.Drawing.Color color = Common.ColorUtil.HexToColor(colorStr);
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public string ColorBrushToString(SolidColorBrush color)
        {
            // The inverse of ColorBrushFromString: a null brush gives null, and otherwise the ARGB
            // values go to ColorUtil for hex.
            if (color == null)
            {
                return null;
            }
            return Common.ColorUtil.ColorToHex(System.Drawing.Color.FromArgb(color.Color.A, color.Color.R, color.Color.G, color.Color.B));
        }

        protected System.Windows.Media.GuidelineSet GenerateGuidelines(System.Windows.Point location, System.Windows.Size size)
        {
            // Guidelines lie half a unit outside each edge so WPF snaps the edges to whole pixels.
            // Example: (10,20) with size 70x22 gives X guides 9.5 and 80.5 and Y guides 19.5 and
            // 42.5.
            return new System.Windows.Media.GuidelineSet()
            {
                GuidelinesX = { location.X - 0.5, location.X + size.Width + 0.5 },
                GuidelinesY = { location.Y - 0.5, location.Y + size.Height + 0.5 }
            };
        }

        protected System.Windows.Media.GuidelineSet GenerateGuidelines(double x, double y, double width, double height)
        {
            // This overload places the guidelines exactly on the rectangle's edges, without the
            // half-unit offset.
            return new System.Windows.Media.GuidelineSet()
            {
                GuidelinesX = { x, x + width },
                GuidelinesY = { y, y + height }
            };
        }
        #endregion public 方法
    }
}
