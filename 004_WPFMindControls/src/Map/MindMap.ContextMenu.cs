/*
 * Handles the map's right-click flow and redraws the map canvas. A right-button hit test picks the
 * node or background under the pointer, ends any edit in progress, records the target in
 * _currentRightClickNode and builds a fresh context menu whose handlers later read that field.
 * Render sizes the canvas from the layout, lays out and draws the nodes, then redraws the
 * background and connection lines. Helper methods shift the scroll offsets around a re-render so a
 * chosen node keeps its place on screen. The same class also places tooltips, flags links that no
 * longer resolve, counts image-node problems and recovers lost nodes inside a data transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFMindControls.Node;
using WPFMindControls.Data;
using WPFMindControls.Layout;
using System.Globalization;
using System.IO;
using System.Windows.Media.Effects;
using Common;
using System.Timers;
using Business.Enum;
using System.Windows.Threading;
using System.Windows.Automation;
using Business.BusinessModel;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using DAL;
using Forms = System.Windows.Forms;
using Newtonsoft.Json;
using FormulaTextEditor.Controls;
using FormulaCommons;
using WPFControls;
using Business.BusinessModel.Repository;
using FormulaTextEditor;
using System.Linq.Expressions;

namespace WPFMindControls.Map
{
    public partial class MindMap : IKeyboardOwner
    {
        /// <summary>
        /// Single-line tooltip placed 10 px right of and 20 px below the last mouse-move point, 24
        /// px high; mouse at (200,100) puts it at (210,120). TipText is cleared so a second line
        /// left from the two-line variant is not drawn.
        /// </summary>
        private void CreateToolTip(string text, int width)
        {
            ShowTipBtn();
            SolidColorBrush foreBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));
            FormattedText ctx = new FormattedText(text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, foreBrush);

            toolTipBtn.ContentText = ctx;
            toolTipBtn.TipText = null;

            toolTipBtn.Location = new Point(mouseMovePoint.X + 10, mouseMovePoint.Y + 20);
            toolTipBtn.Size = new Size(width, 24);

            toolTipBtn.Render();
        }


        /// <summary>
        /// Two-line variant at a caller-given location, 40 px high: the content line is grey and
        /// clipped to width - 10 (190 for width 200), and the tip line is black.
        /// </summary>
        private void CreateToolTip(string contentText, string tipText, int width, Point location)
        {
            ShowTipBtn();
            SolidColorBrush foreBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));
            SolidColorBrush tipBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            FormattedText contentCtx = new FormattedText(contentText, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, foreBrush);
            contentCtx.MaxTextWidth = width - 10;
            FormattedText tipCtx = new FormattedText(tipText, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, ToolTipType, 12, tipBrush);
            // Ellipsis trimming only takes effect because MaxTextWidth was set above; with
            // MaxLineCount 1, long content ends in "…" instead of wrapping.
            contentCtx.Trimming = TextTrimming.CharacterEllipsis;
            contentCtx.MaxLineCount = 1;

            toolTipBtn.ContentText = contentCtx;
            toolTipBtn.TipText = tipCtx;

            toolTipBtn.Location = location;
            toolTipBtn.Size = new Size(width, 40);

            toolTipBtn.Render();
        }


        /// <summary>
        /// Sets the Lost flag on the link held in m_tempLinkInfo. Only an actual change triggers a
        /// redraw, so the same value twice repaints once. The error message is raised on every call
        /// with lost true, even when the flag did not change.
        /// </summary>
        public void IsLostCurrentLink(bool lost)
        {
            if (m_tempLinkInfo != null)
            {
                if (m_tempLinkInfo.Lost != lost)
                {
                    m_tempLinkInfo.Lost = lost;
                    var edit = CurrentEditNode;
                    // Searches in order: the editing node, then the hovered node, then the
                    // selected nodes. Only the first editor that holds the link is re-rendered.
                    if (edit != null && edit.TextEditor.LinkInfos != null && edit.TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                    {
                        edit.TextEditor.UpdateContentRender("");
                    }
                    else
                    {
                        var hoverNode = CurrentHoveredNode as MindNormalNode;
                        if (hoverNode != null && hoverNode.TextEditor.LinkInfos != null && hoverNode.TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                        {
                            hoverNode.TextEditor.UpdateContentRender("");
                        }
                        else if (CurrentSelectedNodes != null)
                        {
                            foreach (var item in CurrentSelectedNodes)
                            {
                                var node = item as MindNormalNode;
                                if (node != null && node.TextEditor.LinkInfos != null && node.TextEditor.LinkInfos.Contains(m_tempLinkInfo))
                                {
                                    node.TextEditor.UpdateContentRender("");
                                    // Stops at the first selected node holding the link; other
                                    // selected nodes sharing it are not repainted.
                                    break;
                                }
                            }
                        }
                    }
                }

                if (lost)
                {
                    // The URI is preferred in the message; the local path is used only when the
                    // URI is null or empty.
                    if (!string.IsNullOrEmpty(m_tempLinkInfo.LinkUri))
                        ErrorInfoShow?.Invoke("无效的链接: " + m_tempLinkInfo.LinkUri);
                    else
                        ErrorInfoShow?.Invoke("无效的链接: " + m_tempLinkInfo.LinkPath);
                }
            }
        }

        /// <summary>
        /// Hit-test callback for the right button. Returning Stop means only the topmost visual
        /// that passed HitTestFilter is handled.
        /// </summary>
        private HitTestResultBehavior RightMouseClickCallback(HitTestResult result)
        {
            preFoldNode = null;
            DependencyObject dpobj = result.VisualHit;
            if (dpobj is MindBaseNode node)
            {
                // A node other than the one being edited first ends the edit (committing, by the
                // true argument) and then gets the normal menu. Right-clicking the node being
                // edited keeps the edit and gets the edit menu.
                if (node != CurrentEditNode)
                {
                    if (CurrentEditNode != null)
                    {
                        EndEditNode(true);
                    }
                    popContextMenu(dpobj as MindBaseNode);
                }
                else
                {
                    popNodeEditContextMenu(dpobj as MindBaseNode);
                }

                // Selection moves to the clicked node after its menu is built, for both node
                // cases.
                CurrentSelectedNode = dpobj as MindBaseNode;
            }
            else if (dpobj.Equals(backgroundVisual))
            {
                if (CurrentEditNode != null)
                {
                    EndEditNode(true);
                }
                
                _rightMouseDrag = true;
                MapRightMouseDown?.Invoke();
                popContextMenu(null);
            }
            else
            {
                // A hit on any other visual clears the menu, so nothing from an earlier
                // right-click is shown.
                this.ContextMenu = null;
            }

            // Mouse capture with the left-capture flag cleared sends later move and up events to
            // this control as a right-button gesture.
            isLeftMouseCap = false;
            this.CaptureMouse();

            return HitTestResultBehavior.Stop;

        }

        /// <summary>
        /// Hit tests the whole MindMap at pt. Results pass through HitTestFilter before reaching
        /// the callback.
        /// </summary>
        private void RunHitTest(HitTestResultCallback hitTestResult, Point pt)
        {
            VisualTreeHelper.HitTest(this, HitTestFilter, hitTestResult, new PointHitTestParameters(pt));
        }

        /// <summary>
        /// ContinueSkipSelf drops an EditorInnerVisual itself from the results but still tests its
        /// children. A click on that visual alone therefore falls through to whatever lies beneath.
        /// </summary>
        private HitTestFilterBehavior HitTestFilter(DependencyObject o)
        {
            if (o is EditorInnerVisual)
            {
                return HitTestFilterBehavior.ContinueSkipSelf;
            }
            else
                return HitTestFilterBehavior.Continue;
        }

        /// <summary>
        /// Re-renders while keeping node at the same place in the viewport, via
        /// KeepNodePositionAction.
        /// </summary>
        public void RenderWithFocusNode(MindBaseNode node)
        {
            KeepNodePositionAction(() => {
                Render();
            }, node);
        }

        /// <summary>
        /// Runs action and then shifts the scroll offsets by however far node moved. Example: node
        /// at (300,200), offsets (100,50); after the action the node is at (340,180), so the view
        /// scrolls to (140,30) and the node stays put on screen. Without a node or ScrollView the
        /// action runs with no scroll correction.
        /// </summary>
        public void KeepNodePositionAction(Action action, MindBaseNode node)
        {
            if (node == null || ScrollView == null)
            {
                action();
                return;
            }
            Point locat = node.Location;
            double hor = ScrollView.HorizontalOffset;
            double ver = ScrollView.VerticalOffset;
            //执行操作
            action();

            Point newLocat = node.Location;
            hor = hor + newLocat.X - locat.X;
            ver = ver + newLocat.Y - locat.Y;
            
            ScrollToPoint(new Point(hor, ver));
        }

        /// <summary>
        /// Keeps a growing edited node visible. It returns true only when a re-render happened. The
        /// trigger zone is the last 50 px of the visible area.
        /// </summary>
        public bool RenderWithEditingNode(MindNormalNode node)
        {
            bool focusEditting = false;
            // Without a ScrollView the node is compared with the canvas size itself. A re-render
            // grows the canvas, since Render adds margins past the needed size.
            if (ScrollView == null)
            {
                if (node.Location.X + node.Size.Width > Width - 50
                || node.Location.Y + node.Size.Height > Height - 50)
                {
                    Render();
                    return true;
                }
            }
            else
            {
                double right = node.Location.X + node.Size.Width;
                double bottom = node.Location.Y + node.Size.Height;
                double extendBottom = ScrollView.VerticalOffset + ScrollView.ViewportHeight - 50;
                double extendRight = ScrollView.HorizontalOffset + ScrollView.ViewportWidth - 50;
                // Right edge is tested before bottom, so one call scrolls in only one direction.
                // Example: HorizontalOffset 0 and ViewportWidth 800 give extendRight 750. A node
                // right edge of 760 triggers. With Width 820 only 70 px of canvas remain (< 100),
                // so the canvas is re-rendered around the node before scrolling 50 px right.
                if(right >= extendRight)
                {
                    if(Width - extendRight < 100)
                    {
                        RenderWithFocusNode(node);
                        focusEditting = true;
                    }

                    ScrollToPoint(new Point(ScrollView.HorizontalOffset + 50, ScrollView.VerticalOffset));
                }
                else if(bottom >= extendBottom)
                {
                    // Same rule vertically: fewer than 100 px of canvas below the trigger line
                    // forces a re-render before scrolling down 50 px.
                    if (Height - extendBottom < 100)
                    {
                        RenderWithFocusNode(node);
                        focusEditting = true;
                    }

                    ScrollToPoint(new Point(ScrollView.HorizontalOffset, ScrollView.VerticalOffset + 50));
                }
            }

            return focusEditting;
        }

        /// <summary>
        /// Render runs first so the canvas has its new size before initScroll moves to point.
        /// </summary>
        public void RenderWithInitPoint(Point point)
        {
            Render();
            initScroll(point);
        }

        /// <summary>
        /// Full redraw. The canvas is the larger of the viewport and the layout's needed size, plus
        /// 600 in width and MarginWidth in height. Example: viewport 1000x700 and needed 1200x500
        /// give 1800 x (700 + MarginWidth).
        /// </summary>
        public void Render()
        {
            if (RootNode != null)
            {
                Size totalSize = _layoutHelper.GetTotalNeedsSizeForNode(RootNode);
                totalSize = new Size(Math.Max(ScrollView?.ViewportWidth ?? 0, totalSize.Width) + 600, Math.Max(ScrollView?.ViewportHeight ?? 0, totalSize.Height) + MarginWidth);
                Width = totalSize.Width;
                Height = totalSize.Height;
                // Layout runs after Width and Height are set, so node positions are computed for
                // the enlarged canvas.
                _layoutHelper.LayoutNodeAndSubnodes(RootNode, default, false);
                
            }

            // Marked rendered even without a root node; the background is still drawn at the
            // current size.
            this.isRendered = true;
            RootNode?.RenderRecursive();

            using (DrawingContext dc = backgroundVisual.RenderOpen()) //Draw background of this visual
            {
                double val = 100.5;
                // The zero-width white pen leaves only the fill, covering the whole canvas
                // including the added margins.
                dc.DrawRectangle(backBrush, new Pen(System.Windows.Media.Brushes.White, 0), new Rect(0, 0, Width, Height));
                
                GuidelineSet gs = new GuidelineSet(new double[] { val }, new double[] { val });
                // The guideline set is pushed after the background rectangle, so it applies only
                // to the connection lines drawn next.
                dc.PushGuidelineSet(gs);
                SolidColorBrush borderBrush = new SolidColorBrush(Skin.lineColor);
                // Connection lines for the whole tree are drawn into backgroundVisual, beneath the
                // node visuals, using the map's line type and no offset.
                _layoutHelper.DrawConnetPath(RootNode, borderBrush, dc, MapModel.LineType, 0, 0);
            }

            
            // The hovered node's new-child button state is refreshed because layout may have moved
            // that node.
            if (CurrentHoveredNode != null)
            {
                configNewBtnState();
            }

            
            RenderFinished?.Invoke();
        }

        /// <summary>
        /// Builds a new menu on every right-click so item states match the current node. The chosen
        /// target is stored in _currentRightClickNode, where the click handlers later read it.
        /// </summary>
        private void popContextMenu(MindBaseNode node)
        {

            ContextMenu contextMenu = new ContextMenu();
            
            // Three menus: background, a node when the map is not in the local store (expand and
            // collapse only), and a node in a local map (full menu).
            bool isPersonMap = DatabaseType == DatabaseType.Local;
            if (node == null)
            {
                // With no node hit, the root is the target, so expand and collapse act on the
                // whole map.
                _currentRightClickNode = RootNode;

                contextMenu.MaxHeight = 600;
                MenuItem subItem1 = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);

                MenuItem subItem2 = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);
                MenuItem subItem3 = WPFUtil.CreateMenuItem("全选", Item_SelectAll_Click);
                MenuItem item1 = WPFUtil.CreateMenuItem("重新载入图片", Item_ReFetchImage_Click);
                MenuItem item4 = WPFUtil.CreateMenuItem("图片检查", Image_LocalCount);

                MenuItem item2 = WPFUtil.CreateMenuItem("将所有标注节点转换成普通节点", Item_ConvertLabelToNormalNode_Click);

                MenuItem item3 = WPFUtil.CreateMenuItem("恢复转成普通节点的标注节点", Item_ReConvertNormalNodeToLabel_Click);
                contextMenu.Items.Add(subItem1);
                contextMenu.Items.Add(subItem2);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(item1);
                contextMenu.Items.Add(item4);
                // Select-all appears only in local maps, and the label-conversion pair only in
                // addition for the student version.
                if (isPersonMap)
                {

                    contextMenu.Items.Add(subItem3);
                    if (IsStudentVersion)
                    {
                        contextMenu.Items.Add(item2);
                        contextMenu.Items.Add(item3);
                    }
                }


            }


            else if (!isPersonMap)
            {
                // Non-local maps offer only expand and collapse for the clicked node.
                _currentRightClickNode = node;
                contextMenu.MaxHeight = 600;


                MenuItem subItem1 = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);

                MenuItem subItem2 = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);

                contextMenu.Items.Add(subItem1);
                contextMenu.Items.Add(subItem2);
            }

            //编辑中的普通节点
            else
            {
                contextMenu.MaxHeight = 600;
                _currentRightClickNode = node;

                if (DatabaseType == DatabaseType.Local)
                {
                    MenuItem createChildMap = WPFUtil.CreateMenuItem("创建子图", Item_CreateChildMap_Click);

                    MenuItem migrateChildMap = WPFUtil.CreateMenuItem("将子节点迁移到子图", Item_MoveAllChildsToChildMap_Click);

                    MenuItem addChildMap = new MenuItem();
                    addChildMap.Header = "添加子图";


                    MenuItem item2 = WPFUtil.CreateMenuItem("本地创建图片节点", Item_CreateImageNode_Click);

                    MenuItem item10 = WPFUtil.CreateMenuItem("摄像头拍照创建图片节点", Item_Photograph_Click);

                    MenuItem item11 = WPFUtil.CreateMenuItem("手机拍照创建图片节点", Phone_Photograph_Click);

                    MenuItem item12 = WPFUtil.CreateMenuItem("插入公式", Item_InsertFormulaItem_Click);


                    MenuItem mi1 = WPFUtil.CreateMenuItem("复制", Item_Copy_Click);
                    mi1.InputGestureText = "Ctrl+C";

                    MenuItem mi2 = WPFUtil.CreateMenuItem("剪切", Item_Cut_Click);
                    mi2.InputGestureText = "Ctrl+X";

                    MenuItem mi3 = WPFUtil.CreateMenuItem("粘贴", Item_Paste_Click);
                    mi3.InputGestureText = "Ctrl+V";

                    MenuItem mi4 = WPFUtil.CreateMenuItem("删除", Item_Delete_Click);
                    mi4.InputGestureText = "Delete";



                    MenuItem mi6 = WPFUtil.CreateMenuItem("重新选择图片", Item_ReSelectImage_Click);
                    // Re-select image starts disabled and is enabled below only for an image node
                    // that is not downloading.
                    mi6.IsEnabled = false;


                    MenuItem mi7 = WPFUtil.CreateMenuItem("重新下载图片", Item_ReDownloadImage_Click);

                    MenuItem createParent = WPFUtil.CreateMenuItem("创建父节点", Item_CreateParentNode_Click);

                    MenuItem expand = WPFUtil.CreateMenuItem("展开所有子节点", Item_ExpandSubNodesRecursively_Click);

                    MenuItem collapse = WPFUtil.CreateMenuItem("收起所有子节点", Item_CollapseAllNodesRecursively_Click);

                    MenuItem exportNodeRecursively = WPFUtil.CreateMenuItem("导出", Item_ExportNodeRecursively_Click);
                    MenuItem screenShot = WPFUtil.CreateMenuItem("截图", null);
                    MenuItem screenShotLocal = WPFUtil.CreateMenuItem("截图到本地", Item_ScreenShotToLocal_Click);
                    MenuItem screenShotClip = WPFUtil.CreateMenuItem("截图到剪切板", Item_ScreenShotToClipBoard_Click);
                    screenShot.Items.Add(screenShotLocal);
                    screenShot.Items.Add(screenShotClip);


                    // The root cannot be deleted or cut; those items stay visible but disabled.
                    if (node == RootNode)
                    {
                        mi4.IsEnabled = false;
                        mi2.IsEnabled = false;
                        createParent.Visibility = Visibility.Visible;

                    }
                    else
                    {
                        createParent.Visibility = Visibility.Hidden;
                    }
                    //图片节点
                    if (node.NodeModel.NodeType == MMNodeType.Image)
                    {

                        if ((node as MindImageNode).IsImageDownloading == true)
                        {
                            mi6.IsEnabled = false;
                        }
                        else
                        {
                            mi6.IsEnabled = true;
                        }

                        // Image nodes cannot take a formula or be exported.
                        item12.IsEnabled = false;
                        exportNodeRecursively.IsEnabled = false;
                    }

                    // Labels lose child-map items, expand and collapse, export, paste and every
                    // image-creation item.
                    if (node.NodeModel.NodeType == MMNodeType.Label)
                    {
                        createChildMap.IsEnabled = false;
                        migrateChildMap.IsEnabled = false;
                        addChildMap.IsEnabled = false;
                        expand.IsEnabled = false;
                        collapse.IsEnabled = false;
                        exportNodeRecursively.IsEnabled = false;
                        item10.IsEnabled = false;
                        item11.IsEnabled = false;
                        mi3.IsEnabled = false;
                        item2.IsEnabled = false;
                    }
                    else
                    {
                        // A failure while querying candidate maps is published as a tracked
                        // message. The menu is still shown with whatever states were already set.
                        try
                        {
                            // Migrating children to a child map needs at least one child.
                            if (node.ChildNodes.Count == 0)
                            {
                                migrateChildMap.IsEnabled = false;
                            }

                            if (node.NodeModel.NodeType == MMNodeType.Image)
                            {
                                createChildMap.IsEnabled = false;
                                migrateChildMap.IsEnabled = false;
                                addChildMap.IsEnabled = false;
                            }

                            // Candidate content maps are looked up against the workspace's root
                            // file model. Each becomes a submenu item tagged with its MapModel for
                            // Item_AddContentMap_click to read.
                            MapModel master = node.NodeModel.MapModel.WorkSpaceModel.rootFileModel;

                            List<MapModel> availableUseContentMaps = (new MapRepository(DatabaseType)).SearchFitContentMapForNodeModel(node.NodeModel, master);

                            if (availableUseContentMaps != null && availableUseContentMaps.Count > 0)
                            {
                                foreach (MapModel map in availableUseContentMaps)
                                {
                                    MenuItem item = WPFUtil.CreateMenuItem(map.Name, Item_AddContentMap_click);
                                    item.Tag = map;
                                    addChildMap.Items.Add(item);
                                }
                            }
                            else
                            {
                                if (availableUseContentMaps == null || availableUseContentMaps.Count == 0)
                                {
                                    addChildMap.IsEnabled = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TrackedMessage message = new TrackedMessage(this.GetType().FullName, MessageType.Exception, ex);
                            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                        }
                    }
                    // Re-select and re-download image appear only for nodes that are not
                    // MindNormalNode.
                    bool isNormalNode = node is MindNormalNode;
                    contextMenu.Items.Add(item10);
                    contextMenu.Items.Add(item11);
                    contextMenu.Items.Add(item2);
                    
                    if (!isNormalNode)
                    {
                        contextMenu.Items.Add(mi6);
                        contextMenu.Items.Add(mi7);
                    }
                    contextMenu.Items.Add(new Separator());
                    // The child-map group is left out for labels and in the student version, even
                    // when enabled above.
                    if (node.NodeModel.NodeType != MMNodeType.Label && !IsStudentVersion)
                    {
                        contextMenu.Items.Add(createChildMap);
                        contextMenu.Items.Add(migrateChildMap);
                        contextMenu.Items.Add(addChildMap);
                        contextMenu.Items.Add(new Separator());
                    }
                    contextMenu.Items.Add(item12);
                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(mi1);//复制
                    contextMenu.Items.Add(mi2);//剪切
                    contextMenu.Items.Add(mi3);//粘贴
                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(expand);
                    contextMenu.Items.Add(collapse);
                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(exportNodeRecursively);
                    contextMenu.Items.Add(screenShot);//截图
                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(mi4);


                    // Image nodes also get rotation and an image-info item after delete.
                    if (node.NodeModel.NodeType == MMNodeType.Image)
                    {
                        contextMenu.Items.Add(new Separator());

                        MenuItem imageRotateLeft = WPFUtil.CreateMenuItem("逆时针转90度", Item_ImageRotateLeft);
                        MenuItem imageRotateRight = WPFUtil.CreateMenuItem("顺时针转90度", Item_ImageRotateRight);
                        contextMenu.Items.Add(imageRotateLeft);
                        contextMenu.Items.Add(imageRotateRight);
                        contextMenu.Items.Add(new Separator());
                        MenuItem imageInfo = WPFUtil.CreateMenuItem("图片信息", Item_ImageInfo);
                        contextMenu.Items.Add(imageInfo);
                    }
                    // Recover lost nodes is the last item in every local node menu.
                    MenuItem item3 = WPFUtil.CreateMenuItem("找回丢失的节点", Item_ItemRetrive_Click);
                    contextMenu.Items.Add(item3);
                }


            }


            // The built menu replaces any earlier one on this control.
            this.ContextMenu = contextMenu;

        }


        /// <summary>
        /// Counts image problems over the whole tree and shows the three totals in a message box.
        /// Counting also raises UploadImageEvent for qualifying nodes, so running this check can
        /// start uploads.
        /// </summary>
        private void Image_LocalCount(object sender, RoutedEventArgs e)
        {
            int imageMiss = 0;
            int imageNoUploadedCount = 0;
            int imageNoUpdateCount = 0;
            CountImageInfo(RootNode, ref imageMiss, ref imageNoUploadedCount, ref imageNoUpdateCount);
            MessageBox.Show("本地图片丢失数：" + imageMiss + "\r\n" + "未上传图片数：" + imageNoUploadedCount + "\r\n" + "未更新链接图片数：" + imageNoUpdateCount);
        }

        /// <summary>
        /// 计算子节点的图片丢失情况
        /// </summary>
        public void CountImageInfo(MindBaseNode node, ref int localMissing, ref int notUploaded, ref int linkNotUpdated)
        {
            // Only descendants are checked; the node passed in is not counted itself. Recursion
            // goes through every child whatever its type.
            foreach (MindBaseNode subNode in node.ChildNodes)
            {
                if (subNode is MindImageNode)
                {
                    NodeModel model = subNode.NodeModel;
                    if (model != null)
                    {
                        bool handled = false;
                        // Looks for the local file at the resource path first, then at the node
                        // resource file. It counts as missing only when both are absent. handled
                        // records that a local image exists.
                        if (!File.Exists(MindNetCommon.Util.CreateImageResPath(model.Identifier)) && !string.IsNullOrEmpty(model.Identifier))
                        {
                            if (!File.Exists(MindNetCommon.Util.GetImageNodeResFile(model.Identifier)))
                                localMissing++;
                            else
                                handled = true;
                        }
                        else
                            handled = true;
                        // With no URL the image counts as not uploaded. With a URL that does not
                        // contain the identifier it counts as not updated; if a local copy exists,
                        // an upload is requested too.
                        if (string.IsNullOrEmpty(model.ContentImageUrl))
                            notUploaded++;
                        else if(!model.ContentImageUrl.Contains(model.Identifier))
                        {
                            linkNotUpdated++;
                            if (handled)
                                UploadImageEvent?.Invoke(model);
                        }
                    }
                }
                if (subNode.ChildNodes.Any())
                    CountImageInfo(subNode, ref localMissing, ref notUploaded, ref linkNotUpdated);
            }
        }

        /// <summary>
        /// Recovers lost nodes under the right-clicked node, always against the local store. A
        /// transaction is opened first and must be ended on every outcome.
        /// </summary>
        private void Item_ItemRetrive_Click(object sender, RoutedEventArgs e)
        {
            NodeRepository nodeRepository = new NodeRepository(DatabaseType.Local);
            MapRepository mapRepository = new MapRepository(DatabaseType.Local);
            

            if (_currentRightClickNode != null)
            {
                DataInstanceManager.BeginTransaction();

                try
                {
                    nodeRepository.FindLostNodeById(_currentRightClickNode.NodeModel.Identifier, delegate (bool success)
                    {
                        // A repair calls back from the store's queue thread, and finding nothing
                        // lost calls back at once on this thread.
                        bool repaired = !Dispatcher.CheckAccess();
                        // The whole callback runs on the UI thread, whose DataInstanceManager
                        // state it reads and writes.
                        // The transaction is ended on every path, a failure in here included.
                        Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                if (success)
                                {
                                    // After a repair the map is saved and reloaded so the
                                    // recovered nodes appear on screen.
                                    if (MapModel != null)
                                    {
                                        nodeRepository.GetNodeModelsByMap(MapModel);
                                        // High priority with a fresh timestamp makes the recovered
                                        // nodes the version kept when the map is saved.
                                        MapModel.FileModifyPriority = ModifyPriority.High;
                                        MapModel.ModifyPriority = ModifyPriority.High;
                                        MapModel.ModifyTime = Utils.GetCurrentTimeStamp();
                                        mapRepository.SaveData(MapModel);
                                        // Awaited inside the try, so the finally ends the
                                        // transaction only after the reload completes.
                                        await LoadData(MapModel, Skin, DatabaseType.Local, false);
                                    }
                                }
                                else
                                {
                                    // repaired chooses the message: a repair that was attempted
                                    // and failed, or no lost children to find.
                                    ShowWarning(repaired ? "找回丢失节点失败！" : "没有丢失的子节点！");
                                }
                            }
                            catch (Exception ex)
                            {
                                TrackedMessage message = new TrackedMessage("找回丢失节点时发生异常", MessageType.Exception, ex);
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                            }
                            finally
                            {
                                DataInstanceManager.EndTransaction(null);
                            }
                        });
                    });
                }
                catch(Exception ex)
                {
                    // Reached only when the request throws before any callback is queued. The
                    // transaction opened above is ended here, since the callback's finally would
                    // not run.
                    DataInstanceManager.EndTransaction(null);
                    ShowWarning("找回丢失节点时发生异常！");
                    TrackedMessage message = new TrackedMessage("找回丢失节点时发生异常", MessageType.Exception, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
                
            }
        }

        /// <summary>
        /// Logs a user event, then creates a label node under the right-clicked node; the true
        /// argument selects a label.
        /// </summary>
        private void Item_CreateLabelNode_Click(object sender, RoutedEventArgs e)
        {

            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-新建标注节点", MessageType.NORMAL_RECORD, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                NewTextNode(_currentRightClickNode, true);
            }

        }

        /// <summary>
        /// Same flow as the label handler, with false creating a normal child node.
        /// </summary>
        private void Item_CreateNormalNode_Click(object sender, RoutedEventArgs e)
        {

            if (_currentRightClickNode != null)
            {
                TrackedMessage message = new TrackedMessage("用户事件-新建子节点", MessageType.NORMAL_RECORD, null);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                NewTextNode(_currentRightClickNode , false);
            }

        }
    }
}
