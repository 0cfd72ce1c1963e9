/*
 * Hosts the mind map as a WPF element and turns mouse, keyboard and text input into node
 * selection, editing, dragging, resizing and view panning. The constructor wires handlers and
 * aggregator subscriptions, and attaching to a window registers keyboard routing plus a clipboard
 * listener. Left mouse-down records clickPoint and the current MapModel and runs a hit test, and
 * mouse-move reads those values to choose between forwarding to the edited node's text editor,
 * resizing, rubber-band selection, right-button panning and node dragging. A node drag snapshots
 * the models for modification checks, moves the node with the cursor and re-lays out its parent
 * whenever the layout helper reports a new insertion index. Key presses and typed text go to the
 * TextEditor of CurrentEditNode when one is set.
 */
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.Enum;
using Business.FileModifyCheck;
using MindNetCommon;
using Business.JsonData;
using DAL;
using FormulaCommons;
using FormulaTextEditor.Controls;
using Common;
using Infrastucture;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WPFMindControls.Data;
using WPFMindControls.Layout;
using WPFMindControls.Node;
using MessageBox = System.Windows.MessageBox;

namespace WPFMindControls.Map {
    public partial class MindMap : FormulaTextEditor.Controls.IKeyboardOwner {
        #region 变量声明
        #region 常量
        const int A4_Width = 827;
        const int A4_Height = 1169;
        const double MarginWidth = 300;
        const double MarginHeight = 150;
        /// <summary>
        /// Looked up once in the constructor and readonly afterwards. FindResource throws when a
        /// key is missing, and the as-cast yields null when the resource is not a Geometry.
        /// </summary>
        public readonly Geometry Shrink_icon_geometry;
        public readonly Geometry Enlarge_icon_geometry;
        public readonly Geometry Formula_icon_geometry;
        public readonly Geometry Submap_icon_geometry;
        public readonly Geometry GotoMainMap_icon_geometry;
        public readonly Geometry New_Node_icon_geometry;
        public readonly Geometry New_Label_icon_geometry;
        public bool IsStudentVersion = false;
        //新建子标题
        private const double _newBtnSize = 13.0;
        const double LineGap = 6.0;
        #endregion

        #region 核心变量
        /// <summary>
        /// Multiplies the mouse distance when right-drag panning, so at Scale 2 a 10-pixel drag
        /// shifts the scroll offset by 20.
        /// </summary>
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// Ratio of the system DPI to the 96 DPI WPF baseline, so 144 DPI gives 1.5.
        /// </summary>
        double m_scaleX = 1.0;
        double m_scaleY = 1.0;
        /// <summary>
        /// Checked on Loaded to decide between a full render and only restoring the scroll
        /// position.
        /// </summary>
        bool isRendered = false;

        #region FocusNode
        public NodeModel FocusNodeModel { get; set; }

        #endregion

        //是否是预览视图
        public bool IsOnPrint = false;
        //鼠标左键按下时map的model，主要用于判断鼠标左键按下和抬起时有没有发生地图切换
        MapModel _mapModelWhileMouseDown;
        #endregion

        #region 图层

        #region 公用图层
        TextBlock m_signLabel;
        /// <summary>
        /// Assigned again in the constructor, so the list always starts empty for each map
        /// instance.
        /// </summary>
        List<DrawingVisual> visuals = new List<DrawingVisual>();
        DrawingVisual backgroundVisual;


        //移动节点时提示可插入为子节点
        VisualButton newNodeVisualBtn;
        VisualButton newLabelVisualBtn;
        VisualButton toolTipBtn;
        Typeface ToolTipType;
        #endregion

        #region 多选相关
        DrawingVisual selectionSquare;
        private bool isMultiSelecting;
        /// <summary>
        /// Fixed corner of the rubber-band rectangle, and the mouse position supplies the opposite
        /// corner in LeftDragMapBack.
        /// </summary>
        private Point selectionSquareTopLeft;
        #endregion
        #endregion

        #region 节点
        public string Text { get; set; }
        public string Latex { get; set; }
        public bool IsTeacher { get; set; }

        public MindBaseNode RootNode;
        public MindBaseNode CurrentHoveredNode { get; set; }//当前hover的节点

        public List<MindBaseNode> CurrentSelectedNodes { get; set; }//当前选择的所有节点
        MindBaseNode CurrentSelectedNode { get; set; }//当前选择的节点
        public MindNormalNode CurrentEditNode { get; set; }//当前正在编辑的节点
        List<MindBaseNode> hitNodes = new List<MindBaseNode>();
        #region 折叠
        MindBaseNode preFoldNode;
        #endregion
        #endregion

        BaseLayoutHelper _layoutHelper;

        #region 输入
        HwndSource source;
        public Window sourceWindow;
        WpfKeyboardHandler KeyboardHandler;
        public bool IMEActived = false;
        #endregion


        //页面拖动，节点拖动
        //节点拖动相关
        #region 拖动和resize
        bool isDragging = false;

        /// <summary>
        /// Distance from the dragged node's location to the grab point. For a click at (120,80) on
        /// a node at (100,70) it is (20,10), so a cursor at (300,200) puts the node at (280,190).
        /// </summary>
        Vector clickOffset = new Vector(0.0, 0.0);
        Vector DragOffset = new Vector(0.0, 0.0);
        Point mouseMovePoint = new Point(0.0, 0.0);
        /*
         * 画出可插入为子节点的虚框
         */
        DrawingVisual BecomeChildTip;
        /*
         * 会议模式下，提示可插入为子节点的虚框的背景色
         */
        SolidColorBrush backBrush;

        /*
         * 节点右键菜单拖出来的特殊情况
         */

        Point clickPoint;
        /// <summary>
        /// Gates node dragging together with IsMouseCaptured, so moves without a captured left
        /// press never start a drag.
        /// </summary>
        bool isLeftMouseCap=false;
        public DAL.DatabaseType DatabaseType { get; set; } 
        /// <summary>
        /// Reference location handed to the layout helper when it computes the insertion index. It
        /// is replaced by the node's laid-out position after each reorder.
        /// </summary>
        Point _dragNodeSourceLocation;
        NodeIndex _sourceNodeIndex;
        
        /// <summary>
        /// When set, a left drag draws a selection rectangle instead of moving a node.
        /// </summary>
        bool _leftMouseDragWithoutNode;
        bool _rightMouseDrag;

        Brush selectionSquareBrush = new SolidColorBrush(Color.FromArgb(100, 200, 200, 200));
        //这两个专用来修改图片节点的大小
        MindNormalNode resizeNode;
        /// <summary>
        /// Anchor for right-button panning, and every pan step is measured from it.
        /// </summary>
        Point rightClickPoint;
        /// <summary>
        /// Non-null only between the start of a node drag and its end, and mouse-move moves this
        /// node while it is set.
        /// </summary>
        public MindBaseNode DraggingNode { get; private set; }
        bool isResizing = false;
        VisualAdorner currentResizeAdnorer;
        #endregion

        #region Link相关
        /*
         * m_isEditNodeHit:最初单击了的节点，不依赖于公式键盘打开与否
         * m_tempLinkInfo: 最初鼠标点击的link
         */
        bool m_isEditNodeHit = false;
        // The press landed on the edited node's formula button, which inserts into the edit.
        bool m_isFormulaBtnHit = false;
        /// <summary>
        /// While it is non-null, holding Ctrl switches the cursor to a hand in the key handler.
        /// </summary>
        LinkInfo m_tempLinkInfo;
        #endregion

        #region 链接
        System.Threading.Timer hideTimer = null;

        System.Threading.Timer showTimer = null;
        #endregion

        #region 导图管理
        MindBaseNode _currentRightClickNode;
        MindNormalNode _EditingNode;


        CameraWizard cameraWizard;
        #endregion

        #region 编辑状态
        bool _becomeChildTipHasShown;
        MindBaseNode tipShownNode;
        #region 正在编辑中的节点记录
        /// <summary>
        /// Result slot filled by GetNode. It is cleared before each lookup so a stale node from an
        /// earlier click is never dragged.
        /// </summary>
        MindBaseNode m_tempClickNode;
        #endregion
        #endregion

        #region 头部皮肤状态
        public SkinInfo Skin { get; set; }
        #endregion
        bool isNewNode = false;
        bool stopNewNode = false;

        #region Model
        public MapModel MapModel { get; set; }
        #endregion

        #region 滚动条
        public ScrollViewer ScrollView { get; set; }
        #endregion
        public BitmapImage DefaultImage { get; set; }

        #endregion

        #region Notice
        #region   
        public event NoArgsMapEventHandle RenderFinished;
        //鼠标左键在地图上按下
        public event NoArgsMapEventHandle MapMouseDownEvent;
        public event NoArgsMapEventHandle RefreshUndoBtnState;
        #endregion
        #region window
        //提醒窗口
        public event NoArgsMapEventHandle ShowLoading;
        public event NoArgsMapEventHandle HideLoading;
        public event NoArgsMapEventHandle ShowPreview;
        public event NoArgsMapEventHandle HidePreview;

        public event InfoTipDele WarningInfoShow;
        public event InfoTipDele ErrorInfoShow;
        public event InfoTipDele NoticeInfoShow;

        //打开关闭mainWindow中的对话框
        public event MessageBoxDele DeleTipShow;
        #endregion

        #region Event

        #region MindMap 事件
        //鼠标左按下，没有点中任何node
        public event NoArgsMapEventHandle MapLeftMouseDown;
        //鼠标右按下，没有点中任何node
        public event NoArgsMapEventHandle MapRightMouseDown;

        //节点折叠或者展开时触发鼠标状态事件
        public event NoArgsMapEventHandle NodeFoldMouseUp;
        public event NoArgsMapEventHandle NodeUnFoldMouseUp;
        public event NoArgsMapEventHandle OpenFormulaKeyboardEvent;
        public event NoArgsMapEventHandle CloseFormulaKeyboardEvent;
        #endregion

        #region Node 事件
        public event NodeEventHandle NodeDoubleClick;
        public event NodeEventHandle NodeFormulaInsert;
        public event NodeEventHandle NodeLinkInsert;
        public event NodeEventHandle NodeLinkEdit;
        public event NodeEventHandle CreatedNewNode;

        public event NodeEventHandle DragToNodeEvent;

        
        #endregion
        #region link事件

        public event NodeLinkEventHandle NodeLinkGotoEvent;
        #endregion

        #region Model
        public event NodeModelEventHandle GotoMainMapEvent;

        public event NodeModelEventHandle NewSubmapEvent;

        public event NodeModelEventHandle UploadImageEvent;
        #endregion
        #region 图片
        public event NoArgsMapEventHandle ReFetchImageEvent;
        #endregion

        #endregion

        #region 对外接口变化事件
        /// <summary>
        /// 选中节点变化
        /// </summary>
        public event MutiNodesEventHandle NodeSelectedChanged;
        public event MapModelArgEventHandle MapChanged;
        public event MapModelArgEventHandle GotoMap;
        public event NoArgsMapEventHandle SkinChanged;

        public event NoArgsMapEventHandle MemoryClear;
        public event MapModelArgEventHandle MoveFileNodeInto;
        public event MapModelArgEventHandle MoveChildIntoSubmapEvent;
        
        public event FormulaAssociateEventHandle ProgressAssociateTextEvent;

        public event SendEventHandle SendEventToAssociateFormEvent;

        #endregion
        #endregion
        #region 静态属性
        private string TaskID = "";
        #endregion
        #region 构造函数
        public MindMap() {
            this.SnapsToDevicePixels = true;
            this.Focusable = true;
            KeyboardHandler = new WpfKeyboardHandler(this);
            // Fires when the control joins or leaves a window. The handler needs the window handle
            // for keyboard routing and clipboard notifications, and that handle does not exist at
            // construction.
            PresentationSource.AddSourceChangedHandler(this, PresentationSourceChangedHandler);
            this.FocusVisualStyle = null;
            visuals = new List<DrawingVisual>();
            CurrentSelectedNodes = new List<MindBaseNode>();

            // DPI read once here, so a later DPI change is not reflected in these ratios.
            m_scaleX = SystemHandler.DpiX / 96d;
            m_scaleY = SystemHandler.DpiY / 96d;

            this.Loaded += MindMap_Loaded;
            this.MouseLeftButtonDown += MyVisualHost_MouseLeftButtonDown;

            this.MouseMove += MindMap_MouseMove;

            this.PreviewKeyDown += MindMap_KeyDown;
            this.PreviewKeyUp += MindMap_PreviewKeyUp;
            this.MouseLeftButtonUp += MindMap_MouseLeftButtonUp;


            this.MouseRightButtonDown += MindMap_MouseRightButtonDown;
            this.MouseRightButtonUp += MindMap_MouseRightButtonUp;

            this.Unloaded += MindMap_Unloaded;

            // The map subscribes to its own drag-to-node event, so raising it runs
            // MindMap_DragToNodeEvent before any external handler added later.
            this.DragToNodeEvent += MindMap_DragToNodeEvent;
            #region 公用图标
            Shrink_icon_geometry = this.FindResource("icon-shrink") as Geometry;
            Enlarge_icon_geometry = this.FindResource("icon-enlarge") as Geometry;
            New_Label_icon_geometry = this.FindResource("icon-node_note") as Geometry;
            New_Node_icon_geometry = this.FindResource("icon-node_add_new") as Geometry;
            Formula_icon_geometry = this.FindResource("Icon_formula_insert") as Geometry;
            Submap_icon_geometry = this.FindResource("icon_submap_icon") as Geometry;
            GotoMainMap_icon_geometry = this.FindResource("icon_gotoMainMap_icon") as Geometry;
            #endregion

            #region 公用图层
            // backgroundVisual is added to the visual host right away, while BecomeChildTip is
            // only created here.
            backgroundVisual = new DrawingVisual();
            BecomeChildTip = new DrawingVisual();
            AddVisual(backgroundVisual, false);
            #endregion
            #region 公用控件
            // The label and new-node buttons start with an empty Rect, and both normal and hover
            // states use the same icon.
            newLabelVisualBtn = new VisualButton(new Rect(), New_Label_icon_geometry, New_Label_icon_geometry, VisualButtonBrush);
            newNodeVisualBtn = new VisualButton(new Rect(), New_Node_icon_geometry, New_Node_icon_geometry, VisualButtonBrush);
            toolTipBtn = new VisualButton(new Rect(), VisualButtonBrush);
            #endregion
            ToolTipType = new Typeface("微软雅黑");
            // Built from a pack URI into the application's resources, so construction fails if
            // that image is not part of the application.
            DefaultImage = new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_preview_default@2x.png"));

            // Three aggregator subscriptions: formula association results go into the edited node,
            // focus requests refocus the map, and changed image URIs trigger image reloads.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<WPFControls.EventNames.AssociateEvent>().Subscribe(ReadAssociate);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<WPFControls.EventNames.SetFocusEvent>().Subscribe(SetFocusToTextEditor);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<NodeImageURIUpdated>().Subscribe(ReRenderImageNodes);
        }
        #endregion

        /// <summary>
        /// Reloads changed image nodes in two passes: nodes whose rectangle meets the visible
        /// viewport first, then all the others. With three changed models and one on screen, the
        /// visible one starts loading before the other two. Nodes that are not image nodes are
        /// skipped in both passes.
        /// </summary>
        private void ReRenderImageNodes(List<NodeModel> nodeModels) {
            if (nodeModels.Count == 0 || RootNode == null) {
                return;
            }

            // Works on a copy so that nodes can be removed during the first pass without changing
            // the list being iterated.
            var reRenderNodeModels = new List<NodeModel>(nodeModels);
            // Built from the ScrollView offsets and viewport size, so ScrollView must be assigned
            // before this event arrives.
            Rect viewPort = new Rect(ScrollView.HorizontalOffset, ScrollView.VerticalOffset, ScrollView.ViewportWidth,ScrollView.ViewportHeight);
            nodeModels.ForEach((nodeModel) =>
            {
                var node = RootNode.GetNodeByModel(nodeModel);
                if (node is MindImageNode) {
                    var imageNode = (MindImageNode)node;
                    Rect  imageNodeRect = new Rect(imageNode.Location, imageNode.Size);
                    if (viewPort.IntersectsWith(imageNodeRect)) {
                        imageNode.LoadImageAsync(true);
                        reRenderNodeModels.Remove(nodeModel);
                    }
                }
            });

            reRenderNodeModels.ForEach((nodeModel) =>
            {
                var node = RootNode.GetNodeByModel(nodeModel);
                if (node is MindImageNode) {
                    ((MindImageNode)node).LoadImageAsync(true);
                }
            });
        }


        /// <summary>
        /// The flag argument is ignored, and focus moves only while a node is being edited.
        /// </summary>
        private void SetFocusToTextEditor(bool obj) {
            if (CurrentEditNode!=null) {
                this.SetFocus();
            }
        }

        /// <summary>
        /// 设置布局方式
        /// </summary>
        void progressSkinData() {
            // Chooses the layout helper from the map's layout type. Any other value keeps the
            // previous helper, which stays null if none was ever chosen, and OnNodeDraging calls
            // into it.
            switch (MapModel.LayoutType) {
                case PageLayoutType.VertiLayout:
                    _layoutHelper = new VerticalLayoutHelper();
                    break;
                case PageLayoutType.HoriLayout:
                    _layoutHelper = new HorizentalLayoutHelper();
                    break;
                case PageLayoutType.Classical:
                    _layoutHelper = new ClassicalLayoutHelper();
                    break;
                default:
                    break;
            }
        }
        #region 接收关联用户公式创作内容
        /// <summary>
        /// Inserts associated formula content into the node being edited, and does nothing without
        /// an edit node or payload. Non-empty textData wins over latex.
        /// </summary>
        private void ReadAssociate(Associate obj) {
            if (obj == null || CurrentEditNode == null)
                return;
            FormulaCommons.Range forCurrentRange = new FormulaCommons.Range(obj.TextRange.Location, obj.TextRange.Length);
            if (!string.IsNullOrEmpty(obj.textData)) {
                CurrentEditNode.InsertLatex(obj.textData, obj.movefor, forCurrentRange, true);
            } else {
                CurrentEditNode.InsertLatex(obj.latex, obj.movefor, forCurrentRange, true);
            }

            // Invoked with a null node argument and an empty string, the same invocation
            // mouse-down uses to close the formula association box.
            ProgressAssociateTextEvent?.Invoke(CurrentEditNode, null, "");
        }

        
        #endregion
        #region 键盘按下事件处理
        /// <summary>
        /// Runs on the preview pass, so the cursor and the edit node's editor see the key before
        /// child elements do. The cursor is reset to an arrow on every key and becomes a hand only
        /// when Ctrl is held over a pressed link.
        /// </summary>
        void MindMap_KeyDown(object sender, KeyEventArgs e) {
            Cursor = System.Windows.Input.Cursors.Arrow;

            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)) {
                if (m_tempLinkInfo!=null) {
                  Cursor = System.Windows.Input.Cursors.Hand;
                }
            }

            if (CurrentEditNode!=null) {
                CurrentEditNode.TextEditor.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Resets the cursor on any key release, so the link hand cursor lasts only while Ctrl
        /// stays down.
        /// </summary>
        private void MindMap_PreviewKeyUp(object sender, KeyEventArgs e) {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        #endregion

        #region  输入法事件
        /// <summary>
        /// Typed text, including IME-composed text, is forwarded after the base handling, and only
        /// while a node is in edit mode.
        /// </summary>
        protected override void OnTextInput(System.Windows.Input.TextCompositionEventArgs e) {
            base.OnTextInput(e);

            if (CurrentEditNode!=null) {
                CurrentEditNode.TextEditor.OnTextInput(e);
            }
        }
        
        #region 整个过程是将用户输入的字符和控制键逐个插入到该形式表达框的文本模型里，同时让文本框渲染文本，重绘光标。
        #region 输入法事件部分1
        void PresentationSourceChangedHandler(object sender, SourceChangedEventArgs args) {
            // NewSource is null when the control leaves a window, and then nothing is registered.
            if (args.NewSource != null) {
                source = (HwndSource)args.NewSource;

                KeyboardHandler.RegisterRouteEvent(source);
                // The window hears of each change of the system clipboard (ClipboardHook).
                AddClipboardFormatListener(source.Handle);
                source.AddHook(ClipboardHook);
            }
        }

        /// <summary>
        /// Windows message sent to listeners registered with AddClipboardFormatListener whenever
        /// the clipboard content changes.
        /// </summary>
        const int WM_CLIPBOARDUPDATE = 0x031D;

        [DllImport("user32.dll")]
        static extern bool AddClipboardFormatListener(IntPtr hwnd);

        /// <summary>
        /// 系统剪贴板变了（任一程序的复制）时，粘贴又取系统剪贴板
        /// </summary>
        IntPtr ClipboardHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_CLIPBOARDUPDATE) {
                // Drops the internally copied node model so the next paste reads the system
                // clipboard again.
                PasteBoard.DefaultPasteBoard().ClearNodeModel();
            }
            // Returning zero without setting handled lets the message reach the window's other
            // hooks.
            return IntPtr.Zero;
        }


        #endregion

        #endregion
        #endregion

        #region 地图渲染
        /// <summary>
        /// Renders from the origin only on the first load that has a root node. Later loads, or
        /// loads without a root, only reset scrolling to the origin.
        /// </summary>
        void MindMap_Loaded(object sender, RoutedEventArgs e) {
            if (!isRendered && RootNode != null) {
                RenderWithInitPoint(new Point(0, 0));
            } else {
                initScroll(new Point(0, 0));
            }
        }

        /// <summary>
        /// Saves the scroll position when the control leaves the tree.
        /// </summary>
        private void MindMap_Unloaded(object sender, RoutedEventArgs e) {
            RecordScrollLocation();
        }
        #endregion

        #region 鼠标事件
        #region 鼠标左键按下事件处理
        /// <summary>
        /// Mouse-move compares against the click point and map model recorded here. A single click
        /// and a double click run different hit-test callbacks, and a third or later click in a row
        /// runs none.
        /// </summary>
        void MyVisualHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var isLoged = MapModel.LoadTime;

            m_isEditNodeHit = false;
            m_isFormulaBtnHit = false;
            clickPoint = e.GetPosition(sender as UIElement);
            // Kept so mouse-move can ignore motion once the shown map has been switched by this
            // press.
            _mapModelWhileMouseDown = this.MapModel;
            //点了地图，关上公式联想框
            ProgressAssociateTextEvent?.Invoke(CurrentEditNode, null, "");

            // Compares for equality, so multi-select starts only when Ctrl is the sole modifier
            // held; Ctrl+Shift does not count.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control) {
                isMultiSelecting = true;
            } else {
                isMultiSelecting = false;
            }

            switch (e.ClickCount) {
                case 1: {
                        RunHitTest(singleClickCallback, clickPoint);
                    }
                    break;
                case 2: {
                        RunHitTest(doubleClickCallback, clickPoint);
                    }
                    break;
                default: break;
            }

            // A hit inside the node being edited is handed to its text editor instead of raising
            // the map mouse-down event, and a hit on its formula button raises nothing either. The
            // hit test callbacks set these flags.
            if (m_isEditNodeHit) {
                CurrentEditNode.TextEditor.OnMouseLeftButtonDown(e);
            } else if (!m_isFormulaBtnHit) {
                MapMouseDownEvent?.Invoke();
            }
        }

        #endregion

        #region 鼠标移动事件处理
        void MindMap_MouseMove(object sender,
                               MouseEventArgs e
                               ) {
            // Only the local database type allows editing gestures here.
            bool isTeacherVersion = DatabaseType == DatabaseType.Local;
            var mousePosition = e.GetPosition(sender as UIElement);
            if (_mapModelWhileMouseDown != MapModel) {
                return;
            }

            // Outside the local store only right-button panning is allowed; node dragging,
            // resizing, selection and hover tracking are all skipped.
            if (!isTeacherVersion) {
                if (_rightMouseDrag) {
                    RightDragMapBack(mousePosition);
                }
                return;
            }

            // A press inside the edited node turns moves into text selection in its editor, and
            // the true argument is passed through to it.
            if (m_isEditNodeHit && CurrentEditNode != null) {
                CurrentEditNode.TextEditor.OnMouseMove(e, true);
                return;
            }
            m_isEditNodeHit = false;

            // Motion of at most 5 pixels on both axes from clickPoint is ignored for dragging, so
            // a move of (3,4) only updates hover. A move of (6,0) passes the check.
            Vector diff = mousePosition - clickPoint;

            if ((Math.Abs(diff.X) > 5 || Math.Abs(diff.Y) > 5)) {
                // Priority order: an active resize adorner, then rubber-band selection, then
                // right-button panning, then node dragging.
                if (isResizing && currentResizeAdnorer != null) {
                    (currentResizeAdnorer.Tag as MindImageNode).OnResize(mousePosition);
                } else if (_leftMouseDragWithoutNode) {
                    LeftDragMapBack(mousePosition);
                } else if (_rightMouseDrag) {
                    RightDragMapBack(mousePosition);
                } else {
                    mouseMovePoint = mousePosition;
                    if (this.IsMouseCaptured && this.isLeftMouseCap) {
                        // Starts a drag only once per press, using the node under the original
                        // click point. The root node can never be dragged.
                        if (!isDragging && !isResizing) {
                            m_tempClickNode = null;
                            GetNode(clickPoint);
                            var node = m_tempClickNode;
                            if (node != null && node != RootNode) {
                                NodeStartDraing(node);
                            }
                        }

                        // Once started, dragging moves DraggingNode; otherwise a node set up for
                        // resizing follows the mouse.
                        if (DraggingNode != null) {
                            OnNodeDraging(mousePosition);
                        } else if (resizeNode != null) {
                            resizeNode.OnResize(mousePosition);
                        }
                    }
                }

                // Uses coordinates relative to the scroll viewer so the auto-scroll check compares
                // against the visible viewport.
                if (this.IsMouseCaptured && this.isLeftMouseCap) {
                    var position = e.GetPosition(ScrollView);
                    DragAutoScroll(position);
                }
            }

            // Hover tracking runs on every move except during a resize.
            if (!isResizing) {
                RunHitTest(this.mouseEnterOrLeaveCallback, mousePosition);
            }
        }

        #region 拖动节点

        #region 拖动空白处视图
        void LeftDragMapBack(Point pt) {
            DrawSelectionSquare(selectionSquareTopLeft, pt);
            // A Rect built from two points is normalized, so dragging up or to the left still
            // produces a valid square.
            RectangleGeometry square = new RectangleGeometry(new Rect(selectionSquareTopLeft, pt));
            List<MindBaseNode> NewSelectedNodes = new List<MindBaseNode>();
            NewSelectedNodes.AddRange(getNodes(square));

            // Nodes previously selected but no longer inside the rectangle are unselected, and
            // nodes inside it get selected.
            foreach (var node in CurrentSelectedNodes) {
                if (!NewSelectedNodes.Contains(node)) {
                    node.UnSelect();
                }
            }
            foreach (var newNode in NewSelectedNodes) {
                if (!newNode.Selected) {
                    newNode.Select();
                }
            }
            // The selection is replaced wholesale on every move and the change event fires each
            // time, even when nothing changed.
            CurrentSelectedNodes = NewSelectedNodes;

            this.NodeSelectedChanged?.Invoke(CurrentSelectedNodes);
        }
        #endregion

        #region 右键拖动视图
        void RightDragMapBack(Point pt) {
            Cursor = System.Windows.Input.Cursors.Hand;
            // Measured from the press anchor, not from the previous move, and movement of 5 pixels
            // or less on both axes changes nothing.
            Vector diff = pt - rightClickPoint;
            if (Math.Abs(diff.X) > 5 || Math.Abs(diff.Y) > 5) {
                // Offsets decrease as the mouse moves right or down, so the content follows the
                // cursor. A diff of (20,0) at Scale 1.5 lowers the horizontal offset by 30.
                double nextHorizentialOffset = ScrollView.HorizontalOffset - diff.X * Scale;
                double nextVerticalOffset = ScrollView.VerticalOffset - diff.Y * Scale;
                ScrollToPoint(new Point(nextHorizentialOffset, nextVerticalOffset));
                // Clearing the menu once panning starts keeps the right-button release from
                // opening a context menu.
                this.ContextMenu = null;
            }
        }
        #endregion

        /// <summary>
        /// Scrolls one step toward the pointer when it leaves the viewport during a drag, and does
        /// nothing while it is inside.
        /// </summary>
        public void DragAutoScroll(Point scrollPoint) {
            double width = ScrollView.ViewportWidth;
            double height = ScrollView.ViewportHeight;
            Rect viewportRect = new Rect(0, 0, width, height);

            if (viewportRect.Contains(scrollPoint))
                return;

            // Distance past the nearest edge: positive beyond the right or bottom edge, negative
            // left of or above the origin, and zero on an axis that is within range.
            double deltaValueX = scrollPoint.X > 0 ? Math.Max(scrollPoint.X - width, 0) : scrollPoint.X;
            double deltaValueY = scrollPoint.Y > 0 ? Math.Max(scrollPoint.Y - height, 0) : scrollPoint.Y;
            // Step size is the distance divided by 30 and clamped to 5..10 pixels. Past the right
            // edge, 150 gives 5 and 600 gives 10. For negative distances the division stays
            // negative, so the Max picks 5 and every leftward or upward step is 5.
            double deltaMotionX = deltaValueX == 0 ? 0 : deltaValueX / Math.Abs(deltaValueX) * Math.Max(Math.Min(10, deltaValueX / 30), 5);
            double deltaMotionY = deltaValueY == 0 ? 0 : deltaValueY / Math.Abs(deltaValueY) * Math.Max(Math.Min(10, deltaValueY / 30), 5);

            double nextX = ScrollView.HorizontalOffset + deltaMotionX;
            double nextY = ScrollView.VerticalOffset + deltaMotionY;
            // Keeps the viewport from extending beyond the map's own Width and Height.
            if (nextX + width > this.Width) {
                nextX = this.Width - width;
            }
            if (nextY + height > this.Height) {
                nextY = this.Height - height;
            }
            // No scroll is issued when both targets are at or below zero.
            if (nextX > 0 || nextY > 0) {
                ScrollToPoint(new Point(nextX, nextY));
            }
        }

        #endregion
        #region 节点拖动
        /// <summary>
        /// Prepares a node drag by recording modification-check snapshots of the node and its
        /// parent, the grab offset, the original location and the original index.
        /// </summary>
        void NodeStartDraing(MindBaseNode node) {
            List<NodeModel> nodeModels = new List<NodeModel>();
            var nodeModel = node.NodeModel;
            var parentNodeModel = nodeModel.ParentNodeModel;
            if (nodeModel != null) {
                nodeModels.Add(nodeModel);
            }

            if (parentNodeModel != null) {
                nodeModels.Add(parentNodeModel);
            }
            
            // The backup is taken before anything changes, so the check pool receives the pre-drag
            // state of both models.
            var nodeModelsBackup = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModels(nodeModels);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(nodeModel?.MapModel,nodeModelsBackup);

            DragOffset = clickPoint - node.Location;
            _dragNodeSourceLocation = node.Location;
            _sourceNodeIndex = node.GetNodeIndex();
            DraggingNode = node;
            node.Hovered = false;
            //同节点Hidden互斥
            HideNewBtn();

            CurrentHoveredNode = null;
            // Called on the node as soon as the drag begins, before it is detached.
            DraggingNode.FoldSelf(true, false);

            // The node is removed and added again, and an image node also has its adorner hidden
            // and shown again.
            RemoveNode(node);
            AddNode(node, true);
            if (node is MindImageNode) {
                var img = node as MindImageNode;
                img.HideAdorner();
                img.ShowAdorner();
            }
            // Set last, and mouse-move will not call this method again while it is true.
            isDragging = true;
        }

        /// <summary>
        /// Moves the dragged node with the cursor and reorders it among its siblings when the
        /// layout helper reports a different insertion index.
        /// </summary>
        void OnNodeDraging(Point pt) {
            // Moving the anchor makes the 5-pixel threshold in mouse-move apply relative to the
            // last drag position.
            clickPoint = pt;

            Point newLocation = new Point(pt.X - DragOffset.X, pt.Y - DragOffset.Y);
            DraggingNode.Location = newLocation;
            DraggingNode.Render(true);

            NodeIndex dragNodeIndexNew = DraggingNode.GetNodeIndex();

            // A null result means no insertion point, and the node then only follows the cursor.
            NodeIndex dragToNodeIndexNew = _layoutHelper.GetNodeInsertIndexWithMousePosition(DraggingNode, pt , _dragNodeSourceLocation);
            if (dragToNodeIndexNew == null) {
                return;
            }

            // A reorder happens only for a non-negative index that differs from the current one.
            // The parent is unchanged, so the node moves to a new slot under the same parent.
            if (dragToNodeIndexNew.TotalIndex >= 0 && !dragToNodeIndexNew.EqualsTo(dragNodeIndexNew, DraggingNode.ParentNode.ParentNode == null)) {
                DraggingNode.MoveToParentNode(DraggingNode.ParentNode, dragToNodeIndexNew, true);
                Point tempLocation = DraggingNode.Location;
                // Suppresses drawing of the dragged node while the parent is laid out again, so it
                // does not jump to its laid-out slot.
                DraggingNode.DisableRender = true;
                RenderWithFocusNode(DraggingNode.ParentNode);
                DraggingNode.DisableRender = false;

                // The laid-out position becomes the new reference for the next index query.
                _dragNodeSourceLocation = new Point(DraggingNode.Location.X, DraggingNode.Location.Y);
                // The node is put back under the cursor after the layout pass.
                DraggingNode.Location = tempLocation;
            }
        }
        #endregion
        #endregion 
        #endregion
    }
}
