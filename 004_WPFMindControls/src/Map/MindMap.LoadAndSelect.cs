/*
 * Shows a map model in the MindMap control and handles creating, restoring, editing, selecting and
 * copying its nodes. LoadData tears down the previous map's state (edit, pending image loads,
 * nodes, buttons, selection), applies the skin and preview mode, and gives the map a fresh undo
 * manager. It then builds the node tree recursively through LoadNodeData, renders at the saved
 * scroll position and loads images viewport-first. The new-node methods end any edit, attach the
 * node, then select it and raise CreatedNewNode. Selection lives in CurrentSelectedNodes and
 * CurrentSelectedNode and is reported through NodeSelectedChanged.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using DAL;
using FormulaTextEditor.Controls;
using MindMath.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Node;

namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        #region 载入导图
        /// <summary>
        /// 显示一张导图（其节点模型已随工作空间读出）：按导图的布局类型选布局组件，按皮肤设背景，
        /// 建节点树，渲染并滚到记录的位置，再载入图片；后台重新载入时（showLoading为false）不显示载入提示
        /// </summary>
        public async Task LoadData(MapModel mapModel, SkinInfo skin, DatabaseType databaseType, bool showLoading = true)
        {
            if (showLoading)
            {
                ShowLoading?.Invoke();
            }
            // Any edit on the old map's node is ended before that node is removed; false is passed
            // on to EndEdting as needFocus.
            EndEditNode(false);
            // The scroll position is only recorded when a map was shown before, since it belongs
            // to that previous map.
            if (MapModel != null)
            {
                RecordScrollLocation();
            }
            //取消未完成的图片载入，这次载入的图片节点才能重新排上
            ImageLoader.GetInstance().CancelAllTasks();
            //移除上一张导图的节点
            RootNode?.RemoveFromMapRecusive();
            HideNewBtn();
            HideTipBtn();
            // The selection is reset to an empty list rather than null, so the foreach in
            // SelectNode can always iterate it.
            CurrentSelectedNodes = new List<MindBaseNode>();
            CurrentSelectedNode = null;
            CurrentHoveredNode = null;
            MemoryClear?.Invoke();

            MapModel = mapModel;
            Skin = skin;
            DatabaseType = databaseType;
            // The background brush is rebuilt from the new skin before progressSkinData runs and
            // SkinChanged listeners react.
            backBrush = new SolidColorBrush(skin.backColor);
            progressSkinData();
            SkinChanged?.Invoke();
            //本地存储之外的导图只能预览
            if (databaseType == DatabaseType.Local)
            {
                HidePreview?.Invoke();
            }
            else
            {
                ShowPreview?.Invoke();
            }
            //每次载入都新建节点，旧的撤销记录只连着旧节点，所以从新的撤销记录开始
            mapModel.UndoMG = new MMUndoManager();
            // The handler forwards every undo-state change of the new manager to
            // RefreshUndoBtnState.
            mapModel.UndoMG.ReflushUndoState += (mg) => RefreshUndoBtnState?.Invoke();

            // The root is loaded with showOnMap true, so every node not hidden under a folded
            // ancestor is added to the map.
            RootNode = await LoadNodeData(mapModel.RootNodeModel, true);
            // The saved scroll position is looked up by the map's identifier, so each map reopens
            // where it was left.
            RenderWithInitPoint(ConfigHelper.GetPageScrollPos(mapModel.Identifier));
            // Images are loaded after rendering because loadNodeImage reads the ScrollView offsets
            // and viewport to pick the visible nodes first.
            loadNodeImage();
            RefreshUndoBtnState?.Invoke();
            if (showLoading)
            {
                HideLoading?.Invoke();
            }
            MapChanged?.Invoke(mapModel);
        }

        /// <summary>
        /// 为节点模型及其子树建节点；showOnMap时把未被折叠的节点加到地图上
        /// </summary>
        public async Task<MindBaseNode> LoadNodeData(NodeModel nodeModel, bool showOnMap)
        {
            if (nodeModel == null)
            {
                return null;
            }
            // Image nodes start with DefaultImage and isDefault true; their real picture is loaded
            // later by loadNodeImage.
            MindBaseNode node = nodeModel.NodeType == MMNodeType.Image ? CreateImageNode(nodeModel, DefaultImage, true) : new MindNormalNode(nodeModel, Skin);
            foreach (NodeModel subNodeModel in nodeModel.SubNodeModels)
            {
                // The recursion returns each child fully built before it is attached. If node A is
                // folded, A itself is still added, but its children get showOnMap false and are
                // built without being added.
                node.AddChildNode(await LoadNodeData(subNodeModel, showOnMap && !node.Folded), null, false);
            }
            //子节点都挂上后再关联地图，隐藏的节点展开时由Show加到地图上
            node.Map = this;
            node.ValidateSubNodes();
            if (showOnMap)
            {
                // Because children are added during the recursion, a parent is added to the map
                // after its visible descendants.
                AddNode(node);
            }
            return node;
        }

        MindImageNode CreateImageNode(NodeModel nodeModel, BitmapSource image, bool isDefault)
        {
            MindImageNode imageNode = new MindImageNode(nodeModel, Skin, image, isDefault);
            imageNode.UploadImageEvent += (model) => UploadImageEvent?.Invoke(model);
            return imageNode;
        }

        /// <summary>
        /// 先载入视口内的图片，再载入其余的
        /// </summary>
        public void loadNodeImage()
        {
            // Without a root or a scroll view there is no tree or viewport to load images for.
            if (RootNode == null || ScrollView == null)
            {
                return;
            }
            // The rectangle is the visible part of the content, taken from the scroll offsets and
            // viewport size.
            RootNode.LoadNodeImage(new Rect(ScrollView.HorizontalOffset, ScrollView.VerticalOffset, ScrollView.ViewportWidth, ScrollView.ViewportHeight));
            RootNode.LoadAllNodeImage();
        }

        /// <summary>
        /// 一组改动（RunUndoTransection）开始时为false，不渲染；结束时为true，重新布局并渲染一次
        /// </summary>
        void renderMap(bool needRender)
        {
            if (needRender)
            {
                Render();
            }
        }
        #endregion

        #region 新建节点
        /// <summary>
        /// 给节点新建文本子节点（isLabel时为标注节点），选中并进入编辑；删除确认框刚被取消时不建（见DeleteNode）
        /// </summary>
        public void NewTextNode(MindBaseNode node, bool isLabel = false)
        {
            // A null node or a raised stopNewNode flag makes this a no-op.
            if (node == null || stopNewNode)
            {
                return;
            }
            EndEditNode(false);
            MindBaseNode newNode = node.AddNewTextNode(isLabel);
            // AddNewTextNode can return null; then nothing is selected and CreatedNewNode is not
            // raised.
            if (newNode == null)
            {
                return;
            }
            SelectNode(newNode);
            (newNode as MindNormalNode)?.StartEdting();
            SetFocus();
            CreatedNewNode?.Invoke(newNode);
        }

        /// <summary>
        /// 给节点新建显示该图片的图片子节点，图片存到本地图片目录
        /// </summary>
        public void NewImageNode(MindBaseNode node, BitmapSource image)
        {
            if (node == null || image == null)
            {
                return;
            }
            EndEditNode(false);
            // A snapshot of the parent's model is taken before the change and is handed to the
            // modify-check pool once the new node exists.
            NodeModel preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(node.NodeModel);
            MindImageNode newNode = null;
            // newNode is only assigned inside the transaction; if it never gets that far, the null
            // check below skips rendering and selection.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (node.Folded)
                {
                    // A folded parent is unfolded first so the new child can be shown by AddNode.
                    node.UnfoldSelf(false, false);
                }
                NodeModel newNodeModel = new NodeModel();
                newNodeModel.NodeType = MMNodeType.Image;
                newNodeModel.MapModel = MapModel;
                newNodeModel.MapIdentifier = MapModel.Identifier;
                // The model is added as the parent's sub-model with a null index before the
                // control is created from it.
                new NodeRepository(DatabaseType).AddSubModel(newNodeModel, null, false, node.NodeModel);
                newNode = CreateImageNode(newNodeModel, image, false);
                node.AddChildNode(newNode, null);
                AddNode(newNode);
                newNode.SaveImage();

                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(MapModel, new List<NodeModel>() { preNodeModel });
                node.SaveData();
                newNode.SaveData();
                // Both nodes are saved before the file-modify state is checked with high priority.
                FileModifyCheckManager.GetInstance().CheckFileModifyState(MapModel, DatabaseType, ModifyPriority.High);
            });
            if (newNode == null)
            {
                return;
            }
            // The map is rendered around the parent, the new node is scrolled into view, and only
            // then is it selected.
            RenderWithFocusNode(node);
            ScrollNodeToVisibleRect(newNode, false);
            SelectNode(newNode);
            CreatedNewNode?.Invoke(newNode);
        }

        /// <summary>
        /// 撤销删除：把删除的节点按原位置挂回原父节点，存回存储并显示
        /// </summary>
        public void AddNodeControl(MindBaseNode node, NodeIndex nodeIndex)
        {
            // The node's ParentNode must still point at its former parent; it is used both for the
            // model and the control.
            MindBaseNode parentNode = node.ParentNode;
            new NodeRepository(DatabaseType).AddSubModel(node.NodeModel, nodeIndex, true, parentNode.NodeModel);
            parentNode.AddChildNode(node, nodeIndex);
            // A node restored under a folded parent stays off the map. Its own children are only
            // shown if it is itself unfolded.
            if (!parentNode.Folded)
            {
                AddNode(node);
                if (!node.Folded)
                {
                    node.ShowAllChildren();
                }
            }
        }
        #endregion

        #region 编辑
        public void EndEditNode(bool needFocus = true)
        {
            // CurrentEditNode is cleared before EndEdting, so a call back into this method during
            // EndEdting finds no edit node and returns.
            MindNormalNode editNode = CurrentEditNode;
            if (editNode == null)
            {
                return;
            }
            CurrentEditNode = null;
            editNode.EndEdting(needFocus);
            //编辑结束，关上公式联想框
            ProgressAssociateTextEvent?.Invoke(editNode, null, "");
        }

        public void SetFocus()
        {
            // Focus is set through the element, the focus scope and the keyboard so the map itself
            // receives key input.
            this.Focus();
            FocusManager.SetFocusedElement(this, this);
            Keyboard.Focus(this);
        }

        /// <summary>
        /// 输入法的组字框和候选框放在编辑中节点的光标处
        /// </summary>
        public void SetCompositionRect(Rect rect)
        {
            // The composition bounds take a list; here it holds just the caret rectangle.
            UpdateCompositionBounds(new List<Rect>() { rect });
        }

        public Size GetNewBtnSize()
        {
            // The new-node button is square, with both sides equal to _newBtnSize.
            return new Size(_newBtnSize, _newBtnSize);
        }

        /// <summary>
        /// 联想框打开时把按键交给它，它处理了则返回true
        /// </summary>
        public bool SendHotKeyToAssociateForm(KeyEventArgs e)
        {
            // With no subscriber the key counts as unhandled and false is returned.
            return SendEventToAssociateFormEvent?.Invoke(e) ?? false;
        }

        /// <summary>
        /// 把光标前的文字交给联想框查找公式
        /// </summary>
        public LatexInfo ProgressAssociateText(MindNormalNode node, AssociateTextInfo text)
        {
            // With no subscriber the result is null.
            return ProgressAssociateTextEvent?.Invoke(node, text, "");
        }
        #endregion

        #region 选择
        public void SelectNode(MindBaseNode node)
        {
            // Every previously selected node is unselected before the list is replaced by the
            // single new node, which must not be null.
            foreach (var selectedNode in CurrentSelectedNodes)
            {
                selectedNode.UnSelect();
            }
            CurrentSelectedNodes = new List<MindBaseNode>() { node };
            CurrentSelectedNode = node;
            node.Select();
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }

        public void SelectAll()
        {
            if (RootNode == null)
            {
                return;
            }
            // The list is replaced by whatever RootNode.SelectAllNodes builds; CurrentSelectedNode
            // is not changed here.
            CurrentSelectedNodes = RootNode.SelectAllNodes();
            NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }

        /// <summary>
        /// 框选：与矩形相交的节点
        /// </summary>
        List<MindBaseNode> getNodes(Geometry geometry)
        {
            List<MindBaseNode> nodes = new List<MindBaseNode>();
            // Every visual hit by the geometry is checked; the Contains test keeps each node only
            // once in the result.
            VisualTreeHelper.HitTest(this, HitTestFilter, (result) =>
            {
                MindBaseNode node = result.VisualHit as MindBaseNode;
                if (node != null && !nodes.Contains(node))
                {
                    nodes.Add(node);
                }
                return HitTestResultBehavior.Continue;
            }, new GeometryHitTestParameters(geometry));
            return nodes;
        }

        /// <summary>
        /// 取得该点上的节点，放在m_tempClickNode中
        /// </summary>
        void GetNode(Point point)
        {
            RunHitTest((result) =>
            {
                // The hit test stops at the first hit; if that visual is not a MindBaseNode,
                // m_tempClickNode becomes null.
                m_tempClickNode = result.VisualHit as MindBaseNode;
                return HitTestResultBehavior.Stop;
            }, point);
        }

        void DrawSelectionSquare(Point startPoint, Point endPoint)
        {
            using (DrawingContext dc = selectionSquare.RenderOpen())
            {
                // A Rect built from two corners gives the right box whatever direction the drag
                // went.
                dc.DrawRectangle(selectionSquareBrush, new Pen(Brushes.Gray, 1), new Rect(startPoint, endPoint));
            }
        }
        #endregion

        /// <summary>
        /// 复制到应用内剪贴板，替换原有的节点；祖先也在其中的节点随祖先复制
        /// </summary>
        public void CopyNode(List<MindBaseNode> nodes)
        {
            // The pasteboard's node models are cleared first, so a copy replaces earlier content
            // instead of adding to it.
            PasteBoard.DefaultPasteBoard().ClearNodeModel();
            foreach (var node in nodes)
            {
                // A node is skipped if another node in the list has it in its tree. For example,
                // with parent A and its child B both selected, B is not copied on its own because
                // it comes along with A.
                if (node != null && !nodes.Any(p => p != null && p.NodeTreeContainNode(node)))
                {
                    node.CopyToPasteBoard();
                }
            }
        }
    }
}
