/*
 * Handles the mind map's context-menu commands, scrolling, hover buttons, selection and the list
 * of drawn visuals. Most menu handlers first publish a TrackedMessage describing the user event,
 * then act on the right-clicked node, or on RootNode where that is allowed. Data changes run
 * inside DataInstanceManager.DataTransactionChangeAction. Exports run on a worker thread, framed
 * by ExportingFileEvent true/false. Every node, button and tip is drawn through
 * AddVisual/RemoveVisual, which keep the visuals list in step with the WPF visual and logical
 * children, and VisualChildrenCount/GetVisualChild read that same list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using Business.Enum;
using Business.BusinessModel;
using Microsoft.Win32;
using System.IO;
using Business.BusinessModel.Repository;
using DAL;
using WPFMindControls.Layout;
using WPFMindControls.Render;
using WPFMindControls.Node;
using MindMath;
using System.Drawing.Imaging;
using Common;
using Infrastucture;
using AndroidDataTransportor;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using FormulaTextEditor.Controls;

namespace WPFMindControls.Map
{
    public partial class MindMap: IKeyboardOwner
    {
        #region 拍照
        void Item_Photograph_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-摄像头拍照创建图片节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            // Dispatcher.Invoke runs the capture synchronously on the UI thread, so the click
            // handler returns only after the camera dialog closes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CreateImageNodeWithCamera();
            });
        }
        #endregion

        #region 手机拍照
        void Phone_Photograph_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-手机拍照创建图片节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            Application.Current.Dispatcher.Invoke(() =>
            {
                CreateImageNodeWithCellPhone();
            });
        }
        #endregion

        #region 收起节点菜单
        private void Item_CollapseAllNodesRecursively_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-收起所有节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // Listeners are notified before the fold is applied, and are notified even when the
            // fold runs on RootNode because nothing was right-clicked.
            NodeFoldMouseUp?.Invoke();

            // With no right-clicked node, the whole map is folded from RootNode.
            if (_currentRightClickNode != null)
            {
                DataInstanceManager.DataTransactionChangeAction(() =>
                {
                    _currentRightClickNode.FoldAllChildren(true,true);
                });
            }
            else
            {
                DataInstanceManager.DataTransactionChangeAction(() => { RootNode.FoldAllChildren(true,true); });
            }

        }
        #endregion

        #region 展开节点菜单
        private void Item_ExpandSubNodesRecursively_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-展开所有节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // Mirrors the collapse handler: listeners are notified first, then the right-clicked
            // node's subtree is unfolded, or the whole map when nothing was right-clicked.
            NodeUnFoldMouseUp?.Invoke();

            if (_currentRightClickNode != null)
            {
                DataInstanceManager.DataTransactionChangeAction(() => { _currentRightClickNode.UnFoldAllChildren(true,true); });
            }
            else
            {
                DataInstanceManager.DataTransactionChangeAction(() => { RootNode.UnFoldAllChildren(true,true); });
            }

        }
        #endregion

        #region 全选菜单
        private void Item_SelectAll_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-全选节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            SelectAll();
        }
        #endregion

        #region 重新获取图片
        private void Item_ReFetchImage_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-重新载入图片");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            ReFetchImageEvent?.Invoke();
        }

        #endregion

        #region 转换普通节点和标注节点
        /// <summary>
        /// async void lets the handler await LoadData without blocking the UI; the tree is rebuilt
        /// from the local database only after the changed nodes and the map have been saved.
        /// </summary>
        private async void Item_ConvertLabelToNormalNode_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-将所有标注节点转换成普通节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            if (RootNode != null && RootNode.NodeModel != null)
            {
                // The returned list holds only the node models whose type changed; when it is
                // empty, nothing is saved, reloaded or announced.
                var changedNodeModels = RootNode.NodeModel.ConvertAllLabelToNormalNode();
                if (changedNodeModels.Count > 0)
                {
                    // A fresh timestamp is stored as the map's high modify priority before saving,
                    // so the map record written below carries it.
                    string priority = Utils.GetCurrentTimeStamp();
                    MapModel.SetHighModifyPriority(priority);
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        new NodeRepository(DatabaseType.Local).SaveToDatabase(changedNodeModels);
                        new MapRepository(DatabaseType.Local).SaveToDatabase(MapModel);
                    });
                    // Reloading from DatabaseType.Local re-reads exactly what the transaction
                    // above just wrote.
                    await LoadData(MapModel, Skin, DatabaseType.Local);
                    NoticeInfoShow?.Invoke("转换完成");
                }
            }
        }
        private async void Item_ReConvertNormalNodeToLabel_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-恢复转换成普通节点的标注节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            if (RootNode != null && RootNode.NodeModel != null)
            {
                // The reverse of the conversion above, with the same save, reload and notice
                // sequence; no-op when no node changed back.
                var changedNodeModels = RootNode.NodeModel.RollBackLabelToNormalNodeConvert();
                if (changedNodeModels.Count > 0)
                {
                    string priority = Utils.GetCurrentTimeStamp();
                    MapModel.SetHighModifyPriority(priority);
                    DataInstanceManager.DataTransactionChangeAction(() =>
                    {
                        new NodeRepository(DatabaseType.Local).SaveToDatabase(changedNodeModels);
                        new MapRepository(DatabaseType.Local).SaveToDatabase(MapModel);
                    });
                    await LoadData(MapModel, Skin, DatabaseType.Local);
                    NoticeInfoShow?.Invoke("恢复完成");
                }
            }
        }
        #endregion

        #region 导出节点
        private void Item_ExportNodeRecursively_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-导出节点");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            // Needs a right-clicked node with a model; the map root is only exported when it was
            // the node clicked on.
            if (_currentRightClickNode != null && _currentRightClickNode.NodeModel != null)
            {
                try
                {
                    // The subtree is copied into a standalone map first, so the open map's models
                    // are not altered by the export.
                    MapModel newMapModel = CreateNewMapWithNode(_currentRightClickNode.NodeModel);
                    ExportMap(newMapModel);
                }
                catch (Exception ex)
                {
                    // Only failures raised while building the copy or opening the dialog land
                    // here; errors inside the background export are reported by ExportFile itself.
                    message = new TrackedMessage("导出节点失败", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }
        }
        #endregion

        #region 截图到本地
        private void Item_ScreenShotToLocal_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-截图到本地");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            if (_currentRightClickNode == null)
            {
                return;
            }

            // A WinForms dialog is used here, while ExportMap uses the WPF one from
            // Microsoft.Win32.
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.AddExtension = true;
            dialog.Filter = "图像文件(*.png)|*.png";
            dialog.Filter += "|图像文件(*.jpg)|*.jpg";
            dialog.Filter += "|图像文件(*.jpeg)|*.jpeg";
            dialog.Filter += "|图像文件(*.bmp)|*.bmp";
            dialog.FilterIndex = 2;
            // The node's text is offered as the default file name.
            dialog.FileName = _currentRightClickNode.NodeModel.NodeString;
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                System.Windows.Media.Imaging.RenderTargetBitmap bitmap = null;
                try
                {
                    // The node is rendered with both flags false; whichever extension the user
                    // picks, the bytes are written by the PNG encoder above.
                    bitmap = GetImageFromNode(_currentRightClickNode, false, false);
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                }
                catch (Exception pictureException)
                {
                    Logger.LogError("截图失败：", pictureException);
                    ShowWarning("截图失败：" + pictureException.Message);
                    // RenderWithFocusNode runs on the failure path too, before the method returns
                    // without writing a file.
                    RenderWithFocusNode(_currentRightClickNode);
                    return;
                }

                RenderWithFocusNode(_currentRightClickNode);
                // FileMode.Create overwrites an existing file with the chosen name.
                using (FileStream fs = File.Open(dialog.FileName, FileMode.Create))
                {
                    encoder.Save(fs);
                }

                // 截图文件打开
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Explorer.exe",
                    "/select," + dialog.FileName));
            }
        }
        #endregion

        #region 截图到剪切板
        private void Item_ScreenShotToClipBoard_Click(object sender, EventArgs e)
        {
            var message = new TrackedMessage("用户事件-截图到剪切板");
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            if (_currentRightClickNode != null)
            {
                // The bitmap goes straight to the clipboard; afterwards the map is re-rendered
                // with RootNode as focus, unlike the file screenshot, which re-renders around the
                // right-clicked node.
                System.Windows.Clipboard.SetImage(GetImageFromNode(_currentRightClickNode, false, false));
                RenderWithFocusNode(RootNode);
            }
        }
        #endregion

        /// <summary>
        /// Asks for a target path and hands off to ExportFile; a null map or a cancelled dialog
        /// does nothing.
        /// </summary>
        void ExportMap(MapModel mapModel)
        {
            if (mapModel == null)
            {
                return;
            }
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "幂宝文件(*.mindnet)|*.mindnet";
            dialog.FilterIndex = 2;
            // The default file name is the map name plus the .mindnet extension.
            dialog.FileName = mapModel.Name + ".mindnet";
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == true)
            {
                ExportFile(dialog.FileName, mapModel);
            }
        }

        /// <summary>
        /// Returns at once; the export itself runs on a thread-pool task, and mapModel must not be
        /// changed until it finishes.
        /// </summary>
        void ExportFile(string filePath, MapModel mapModel)
        {
            var eventAggregator = EventAggregatorRepository.GetInstance().eventAggregator;
            // True is published before the task starts; the matching false is published from the
            // worker thread after the export, whether it succeeded or failed.
            eventAggregator.GetEvent<MindNetCommon.ExportingFileEvent>().Publish(true);
            System.Threading.Tasks.Task.Run(new Action(() => {
                try
                {
                    MindFileExport fileExport = new MindFileExport();
                    fileExport.Export(mapModel, filePath);
                }
                catch (Exception e)
                {
                    // Errors are caught inside the task, so they are reported as a message instead
                    // of surfacing as an unobserved task exception.
                    TrackedMessage message = new TrackedMessage("文件导出时出错！", MessageType.Error, e);
                    eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
                // Reached after both success and a caught error, because the catch block does not
                // rethrow.
                eventAggregator.GetEvent<MindNetCommon.ExportingFileEvent>().Publish(false);
            }));
        }

        #region 创建节点
        /// <summary>
        /// Only a right-clicked node that is not an image can take a camera photo. The new image
        /// node is attached to the right-clicked node when the photo arrives.
        /// </summary>
        void CreateImageNodeWithCamera()
        {
            if (_currentRightClickNode == null)
            {
                return;
            }

            // An image node cannot be the parent of a photo, so the wizard is not opened for it.
            if (_currentRightClickNode.NodeModel.NodeType == MMNodeType.Image)
            {
                return;
            }
            // The callback keeps the UI work on the dispatcher thread, since the new node is built
            // from WPF objects and added to the map's visuals.
            cameraWizard = new CameraWizard(new CameraWizard.CameraHandler((System.Drawing.Image picImage) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Media.Imaging.BitmapImage imageContent = ConvertImageToBitmapImage(picImage);
                    if (imageContent == null)
                    {
                        System.Windows.MessageBox.Show("图片文件路径有误，请核对后重新添加！");
                        return;
                    }

                    // The right-clicked node is checked again when the photo arrives, because it
                    // can be cleared while the modal wizard is open.
                    if (_currentRightClickNode == null)
                    {
                        return;
                    }
                    NewImageNode(_currentRightClickNode, imageContent);
                });
            }));
            // Modal: the call returns only after the wizard closes.
            cameraWizard.ShowDialog();
        }

        void CreateImageNodeWithCellPhone()
        {
            if (_currentRightClickNode == null)
            {
                return;
            }

            if (_currentRightClickNode.NodeModel.NodeType == MMNodeType.Image)
            {
                return;
            }

            // A photo goes under the node the menu was opened on, found in the map shown when the
            // photo arrives; none when that map is gone.
            MapModel targetMap = MapModel;
            string targetIdentifier = _currentRightClickNode.NodeModel.Identifier;
            // The sniffer keeps the callback and calls it when a photo arrives; nothing here waits
            // for that.
            AndroidPhotoSniffer.GetInstance().StartSniffer(new AndroidPhotoSniffer.SnifferCallbackHandler((System.Drawing.Image picImage) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Media.Imaging.BitmapImage imageContent = ConvertImageToBitmapImage( picImage);
                    if (imageContent == null)
                    {
                        System.Windows.MessageBox.Show("图片文件路径有误，请核对后重新添加！");
                        return;
                    }

                    // Looking the node up by identifier finds whichever node object currently
                    // carries that identifier under RootNode, instead of holding the object seen
                    // when the menu opened.
                    MindBaseNode targetNode = MapModel == targetMap ? RootNode?.GetNodeFromNodeTree(targetIdentifier) : null;
                    if (targetNode == null)
                    {
                        return;
                    }
                    
                    NewImageNode(targetNode, imageContent);
                });
            

        }));
        }

        /// <summary>
        /// Converts a GDI+ image to a WPF BitmapImage by re-encoding it as PNG in memory. The input
        /// image is disposed here, so callers must not use it afterwards.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage ConvertImageToBitmapImage(System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                // Copying into a new Bitmap before saving means the save works from a fresh bitmap
                // rather than from the incoming image object.
                var bitmap = new System.Drawing.Bitmap(image);
                bitmap.Save(ms, ImageFormat.Png);
                // Rewinds the stream so the decoder reads the PNG from its start.
                ms.Position = 0;
                System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, so the BitmapImage stays usable
                // after the using block disposes the MemoryStream.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.EndInit();
                image.Dispose();
                bitmap.Dispose();
                return bi;
            }
        }
        /// <summary>
        /// Builds an in-memory map whose root is a copy of nodeModel's subtree. Skin, layout and
        /// line type come from the node's current map; nothing is saved to the database here.
        /// </summary>
        MapModel CreateNewMapWithNode(NodeModel nodeModel)
        {
            
            MapModel oldMapModel = nodeModel.MapModel;
            MapModel newMapModel = new MapModel();

            // The copy is made through the local node repository, so the open map's models are
            // left untouched when types and map links are rewritten below.
            NodeModel copyNode = new NodeRepository(DatabaseType.Local).CopyNodeModel(nodeModel,false,true);

            // The copied node becomes the root, and its descendants are retyped relative to it.
            copyNode.NodeType = MMNodeType.Root;
            UpdateNodeTypeRecursively(copyNode);
            newMapModel.SkinIndex = oldMapModel.SkinIndex;
            newMapModel.LayoutType = oldMapModel.LayoutType;
            newMapModel.LineType = oldMapModel.LineType;
            newMapModel.FileType = MMMapType.Item;
            // An empty node text falls back to a fixed default name, so the export dialog always
            // has a file name to offer.
            newMapModel.Name = string.IsNullOrEmpty(copyNode.NodeString) ? "未命名" : copyNode.NodeString;
            newMapModel.RootNodeModel = copyNode;
            newMapModel.RootNodeIdentifier = copyNode.Identifier;
            // Root and map are linked both ways: the map points at the root by model and
            // identifier, and the root points back at the map.
            copyNode.MapIdentifier = newMapModel.Identifier;
            copyNode.MapModel = newMapModel;
            // Every node of the copy belongs to the new map.
            new NodeRepository(DatabaseType.Local).ValidateChildModel(copyNode);
            return newMapModel;
        }
        /// <summary>
        /// Children of the root become Main, and every deeper node becomes Normal.
        /// Images and labels keep their type, and their subtrees are not visited.
        /// </summary>
        void UpdateNodeTypeRecursively(NodeModel nodeModel)
        {
            foreach (NodeModel subModel in nodeModel.SubNodeModels)
            {
                if (subModel.NodeType == MMNodeType.Image||subModel.NodeType == MMNodeType.Label)
                {
                    continue;
                }
                if (nodeModel.NodeType == MMNodeType.Root)
                {
                    subModel.NodeType = MMNodeType.Main;
                }
                else if (nodeModel.NodeType == MMNodeType.Main)
                {
                    subModel.NodeType = MMNodeType.Normal;
                }
                else
                {
                    subModel.NodeType = MMNodeType.Normal;
                }
                // subModel's new type is set before recursing, so its own children see Main or
                // Normal as their parent's type. Example: Root→A→B gives A Main and B Normal.
                UpdateNodeTypeRecursively(subModel);
            }
        }

        #endregion

        /// <summary>
        /// Draws a red "become child" badge above the given node. The visual is added only once
        /// until HideBecomeChildTip runs, and it is redrawn only when the target node changes.
        /// </summary>
        void ShowBecomeChildTip(MindBaseNode node)
        {
            if (node == null)
            {
                return;
            }
            if (!_becomeChildTipHasShown)
            {
                _becomeChildTipHasShown = true;
                //添加绘制对象到集合
                this.AddVisual(BecomeChildTip);
            }

            // Repeated calls for the same node, such as during a drag, skip the redraw entirely.
            if (tipShownNode == null || tipShownNode != node)
            {
                tipShownNode = node;
                var tipWidth = 100;
                var tipHeight = 40;
                // The 100×40 badge is centred over the node's content and sits 10 units above it.
                // Example: node at x=200 with content width 160 gives tipX = 200 + round(30) =
                // 230, and tipY = Location.Y − 50.
                var tipX = node.Location.X + Math.Round((node.ContentRect.Width - tipWidth) / 2);
                var tipY = node.Location.Y - tipHeight - 10;

                using (DrawingContext dc = BecomeChildTip.RenderOpen())
                {
                    //让画的矩形边界更清晰
                    double offset = 0.5;
                    GuidelineSet gs = new GuidelineSet(new double[] { 100 + offset }, new double[] { 100 + offset });
                    dc.PushGuidelineSet(gs);

                    //矩形
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(255, 252, 98, 93)), null, new Rect(tipX, tipY, tipWidth, tipHeight));

                    var typeface = NodeRender.GetInstance().DefaultDrawer.Typeface;
                    var formatedText = new FormattedText("成为子节点",
                                                          System.Globalization.CultureInfo.CurrentCulture,
                                                          FlowDirection.LeftToRight,
                                                          typeface,
                                                          16,
                                                          Brushes.White);
                    var formatedHeight = formatedText.Height;
                    var foramtedWidth = formatedText.Width;

                    // The text is centred inside the badge the same way, using its measured size
                    // at font size 16.
                    var textLocation = new Point(tipX + Math.Round((tipWidth - foramtedWidth) / 2.0),
                        tipY + Math.Round((tipHeight - formatedHeight) / 2));
                    //文字
                    dc.DrawText(formatedText, textLocation);
                }

            }
        }
        void HideBecomeChildTip()
        {
            // Resetting both fields makes the next ShowBecomeChildTip add the visual again and
            // redraw it, even for the same node.
            _becomeChildTipHasShown = false;
            tipShownNode = null;

            RemoveVisual(BecomeChildTip);
        }
        /// <summary>
        /// 滚动使节点可见
        /// </summary>
        /// <param name="node"></param>
        /// <param name="forceToCenter">是否强制该节点可见</param>
        public void ScrollNodeToVisibleRect(MindBaseNode node, bool forceToCenter = false)
        {
            // Dispatcher.Invoke lets callers use this from any thread; the scroll offsets are read
            // and changed on the UI thread.
            this.Dispatcher.Invoke(() =>
            {

                double offsetX = ScrollView.HorizontalOffset;
                double offsetY = ScrollView.VerticalOffset;

                // The viewport is expressed in scaled content coordinates: the current scroll
                // offset plus the visible size.
                Rect viewPort = new Rect(offsetX, offsetY, ScrollView.ActualWidth, ScrollView.ActualHeight);

                Rect nodeRect = node.GetTotalRect();
                // Rect.Scale multiplies both position and size, so the node rectangle is in the
                // same scaled space as the viewport; inflating by 1 adds a one-unit margin.
                nodeRect.Scale(Scale, Scale);
                nodeRect = Rect.Inflate(nodeRect, new Size(1, 1));

                var screenSize = viewPort.Size;
                var mapSize = new Size(Width, Height);
                // The furthest scroll range in each direction is the scaled map size minus the
                // viewport size.
                var maxXOffset = Math.Abs(screenSize.Width - mapSize.Width * Scale);
                var maxYOffset = Math.Abs(screenSize.Height - mapSize.Height * Scale);

                //如果这个节点的Rect不在视口内，移动到视口内
                if (!viewPort.Contains(nodeRect) || forceToCenter)
                {
                    // The offsets are negative scroll positions that centre the node. Example:
                    // viewport 1000×600, node at (1500,300) sized 200×100 gives offsetX = 400 −
                    // 1500 = −1100 and offsetY = 250 − 300 = −50, so the view scrolls to
                    // (1100,50).
                    offsetX = ((viewPort.Size.Width - nodeRect.Size.Width) / 2 - nodeRect.Location.X);
                    offsetY = ((viewPort.Size.Height - nodeRect.Size.Height) / 2 - nodeRect.Location.Y);

                    // Clamping keeps the target between 0 and the maximum scroll range, so a node
                    // near an edge is brought as close to the centre as the map allows.
                    if (offsetX > 0)
                    {
                        offsetX = 0;
                    }
                    if (Math.Abs(offsetX) > maxXOffset)
                    {
                        offsetX = -maxXOffset;
                    }
                    if (offsetY > 0)
                    {
                        offsetY = 0;
                    }
                    if (Math.Abs(offsetY) > maxYOffset)
                    {
                        offsetY = -maxYOffset;
                    }
                    ScrollToPoint(new Point(-offsetX, -offsetY));
                }
            });

        }
        
        void initScroll(Point point)
        {
            if (MapModel == null)
            {
                return;
            }
            // A point of (0,0) means no saved scroll position. In that case the view is centred
            // according to the layout, where vertical (root at the top) centres x, horizontal
            // (root at the left) centres y, and classical centres both. Example: width 3000 in a
            // viewport 1000 wide gives x 1000. Other layouts stay at (0,0).
            if (point.X == 0 && point.Y == 0)
            {
                if (ScrollView != null)
                {
                    // 初始化滚动栏
                    double xOffset = 0;
                    double yOffset = 0;
                    switch (MapModel.LayoutType)
                    {
                        case PageLayoutType.VertiLayout:
                            {
                                xOffset = Math.Max((Width - ScrollView.ActualWidth) / 2, 0);
                                yOffset = 0;
                                break;
                            }
                        case PageLayoutType.HoriLayout:
                            {
                                xOffset = 0;
                                yOffset = Math.Max((Height - ScrollView.ActualHeight) / 2, 0);
                                break;
                            }
                        case PageLayoutType.Classical:
                            {
                                yOffset = Math.Max((Height - ScrollView.ActualHeight) / 2, 0);
                                xOffset = Math.Max((Width - ScrollView.ActualWidth) / 2, 0);
                                break;
                            }
                    }

                    ScrollToPoint(new Point(xOffset, yOffset));

                }
            }
            else
            {
                ScrollToPoint(point);
            }
        }

        /// <summary>
        /// 滚动到指定位置
        /// </summary>
        /// <param name="point"></param>
        public void ScrollToPoint(Point point)
        {
            // With no ScrollView both calls are skipped, so scrolling before the template is ready
            // does nothing.
            ScrollView?.ScrollToHorizontalOffset(point.X);
            ScrollView?.ScrollToVerticalOffset(point.Y);
        }
        /// <summary>
        /// Places the two "new" buttons under the hovered node: the label button at the bottom-left
        /// corner and the node button at the bottom-right. Example: hover rect (100,50,200,40) with
        /// size 20 gives (100,90) and (280,90).
        /// </summary>
        void configNewBtnState()
        {
            // The buttons are always removed first, so they disappear when no node qualifies: none
            // hovered, the one being edited, or an image.
            HideNewBtn();
            if (CurrentHoveredNode != null && CurrentHoveredNode != CurrentEditNode && CurrentHoveredNode.NodeModel.NodeType != MMNodeType.Image)
            {
                Rect hoveredRect = CurrentHoveredNode.GetHoverRect();

                var labelHoverRect = new Rect(hoveredRect.Left, hoveredRect.Bottom, _newBtnSize, _newBtnSize);
                newLabelVisualBtn.Frame = labelHoverRect;
                var nodeHoverRect = new Rect(hoveredRect.Right - _newBtnSize, hoveredRect.Bottom, _newBtnSize, _newBtnSize);
                newNodeVisualBtn.Frame = nodeHoverRect;
                showNewBtn();
                newLabelVisualBtn.Render();
                newNodeVisualBtn.Render();

            }
        }

        public void HideNewBtn()
        {
            // Both hide methods go through the dispatcher so they can be called from other
            // threads; the show methods call AddVisual directly and need the UI thread.
            Dispatcher.Invoke(() =>
            {
                this.RemoveVisual(newLabelVisualBtn);
                this.RemoveVisual(newNodeVisualBtn);
            });
        }

        void showNewBtn()
        {
            AddVisual(newLabelVisualBtn);
            AddVisual(newNodeVisualBtn);
        }

        public void HideTipBtn()
        {
            Dispatcher.Invoke(() =>
            {
                this.RemoveVisual(toolTipBtn);
                // Disposing and clearing the timer stops any pending auto-hide from running after
                // the tip is already gone.
                if (hideTimer != null)
                {
                    hideTimer.Dispose();
                    hideTimer = null;
                }
            });

        }
        public void ShowTipBtn()
        {

            AddVisual(toolTipBtn);
        }

        /// <summary>
        /// Attaches a node and its optional fold, submap and main-map buttons to this map. The node
        /// is added before its buttons, because AddVisual only accepts a button whose tagged node
        /// is already in visuals.
        /// </summary>
        public void AddNode(MindBaseNode node,bool needCheck=false)
        {
            node.Map = this;
            // nodeCount is incremented on every call, before AddVisual decides whether to accept
            // the node.
            nodeCount++;
            this.AddVisual(node, needCheck);
            // A selected image node gets its adorner back when it is re-added.
            if(CurrentSelectedNodes.Contains(node)&& node is MindImageNode)
            {
                (node as MindImageNode).ShowAdorner();
            }
            if (node.FoldedBtn != null) this.AddVisual(node.FoldedBtn);
            if (node.SubmapBtn != null) this.AddVisual(node.SubmapBtn);
            if (node.GotoMainMapBtn != null) this.AddVisual(node.GotoMainMapBtn);
        }
        public void RemoveNode(MindBaseNode node)
        {
            // An image node's adorner is hidden along with the node, and each of its buttons is
            // removed as well.
            if(node is MindImageNode)
            {
                (node as MindImageNode).HideAdorner();
            }
            this.RemoveVisual(node);
            if (node.FoldedBtn != null) this.RemoveVisual(node.FoldedBtn);
            if (node.SubmapBtn != null) this.RemoveVisual(node.SubmapBtn);
            if (node.GotoMainMapBtn != null) this.RemoveVisual(node.GotoMainMapBtn);
        }
        /// <summary>
        /// 添加绘制对象到集合
        /// </summary>
        /// <param name="visual"></param>
        public void AddVisual(DrawingVisual visual,bool needCheck=false)
        {

            // A node belonging to another MapModel is logged and refused.
            if (visual is MindBaseNode)
            {
                if((visual as MindBaseNode).NodeModel.MapModel!=MapModel)
                {
                    Logger.LogInfo("尝试添加了非本文件的节点");
                    return;
                }
            }
            else if(visual is VisualButton)
            {
                var relatedNode = (visual as VisualButton).Tag as MindBaseNode;
                // A button tagged with a node that is not among the visuals is refused; a button
                // whose tag is not a node passes this check.
                if (relatedNode != null && !visuals.Contains((relatedNode as MindBaseNode)))
                {
                    Logger.LogInfo("尝试添加了非本文件的折叠按钮");
                    return;
                }
            }

            // The loop iterates over a copy, because RemoveVisual changes visuals while it runs.
            List<DrawingVisual> allVisuals = new List<DrawingVisual>();
            allVisuals.AddRange(visuals);
            foreach(var da in allVisuals)
            {
                // Nodes are treated as duplicates when their model identifiers match, so a new
                // node object replaces the old one for the same model; other visuals are matched
                // by Equals. Re-adding moves the visual to the end of the list.
                if(da is MindBaseNode && visual is MindBaseNode)
                {
                    if(((da as MindBaseNode).NodeModel.Identifier.Equals((visual as MindBaseNode).NodeModel.Identifier)))
                    {
                        RemoveVisual(da);
                    }
                }
                else
                {
                    if (da.Equals(visual))
                    {
                        RemoveVisual(da);
                    }
                }
            }
            
                // The order of visuals is the order GetVisualChild returns, so a visual added
                // later draws over earlier ones.
                visuals.Add(visual);
            //如果绘制对象添加到VisualCollection就会触发两个方法，
            //进而调用 VisualChildrenCount 和 GetVisualChild (Int32)方法，
            //这里重写这两个方法即可
            base.AddVisualChild(visual);
            base.AddLogicalChild(visual);
        }
        /// <summary>
        /// 从集合中移除绘制对象
        /// </summary>
        /// <param name="visual"></param>
        public void RemoveVisual(DrawingVisual visual)
        {
            visuals.Remove(visual);
            base.RemoveVisualChild(visual);
            base.RemoveLogicalChild(visual);
        }

        public bool ContainVisual(DrawingVisual visual)
        {
            return visuals.Contains(visual);
        }

        protected override int VisualChildrenCount
        {
            get { return visuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        /// <summary>
        /// Only clears each node's Selected flag; CurrentSelectedNodes keeps its entries.
        /// </summary>
        public void UnselectedAllNode()
        {
            foreach (var node in CurrentSelectedNodes)
            {
                node.Selected = false;
            }
        }

        public void OpenFormulaKeyboard()
        {
            OpenFormulaKeyboardEvent?.Invoke();
            // The scroll waits 100 ms on a separate thread so that it runs after the keyboard has
            // appeared, then it is marshalled back to the UI thread.
            if(CurrentEditNode!= null)
            {
                //保证动画显示完成
                System.Threading.Thread thread = new System.Threading.Thread(() => {
                    System.Threading.Thread.Sleep(100);
                    this.Dispatcher.Invoke(() => {
                       // CurrentEditNode is checked again because editing can end during the
                       // delay.
                       if(CurrentEditNode!=null)
                        {
                            ScrollNodeToVisibleRect(CurrentEditNode);
                        }
                    });
                });
                thread.Start();

            }

            // Focus is set immediately, before the delayed scroll runs.
            SetFocus();
        }
        public void CloseFormulaKeyboard()
        {
            CloseFormulaKeyboardEvent?.Invoke();
        }

        /// <summary>
        /// Applies a click to the selection and returns whether anything changed. In multi-select
        /// mode the node is toggled; otherwise it becomes the only selected node.
        /// </summary>
        bool justfyNodeSelected(MindBaseNode node)
        {
            if (isMultiSelecting)
            {
                if (CurrentSelectedNodes.Contains(node))
                {
                    CurrentSelectedNodes.Remove(node);
                    node.UnSelect();
                }
                else
                {
                    CurrentSelectedNodes.Add(node);
                    node.Select();
                }
            }
            else
            {
                // Clicking the sole selected node again in single-select mode returns false
                // without touching the selection.
                if (CurrentSelectedNodes.Count == 1 && CurrentSelectedNodes.Contains(node))
                {
                    return false;
                }
                foreach (var tnode in CurrentSelectedNodes)
                {
                    tnode.UnSelect();
                }
                // A new list replaces the old one rather than clearing it, after every previously
                // selected node has been unselected.
                CurrentSelectedNodes = new List<MindBaseNode>();
                node.Select();
                CurrentSelectedNodes.Add(node);
            }
            return true;
            
        }

       
        
    }
}
