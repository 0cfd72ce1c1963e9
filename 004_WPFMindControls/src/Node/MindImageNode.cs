/*
 * Draws a mind-map node whose body is a bitmap, and handles fetching that bitmap, resizing it with
 * eight drag handles, and saving both its size and the image itself. The picture comes from the
 * node's own cached file, from the cached file of SourceImageID, or from a download: either a
 * direct ServerHelp fetch or the shared ImageLoader, which reports progress and ends in a success
 * or a failure callback. Until a real image exists, DefaultImage (a loading, lost or failed
 * placeholder) is drawn, together with a progress ring. A resize runs StartResize, then OnResize
 * for each pointer move, then EndResize, which writes ImageSize through NodeRepository and
 * triggers modification checks. The load paths share needLoadImage and isImageDownloading.
 * initAdorner creates the handles on first use and ConfigResizingAdorner positions them before
 * Render draws them.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using Business.ICloud;
using Common;
using DAL;
using FormulaTextEditor.Drawer;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WPFMindControls.Data;
using WPFMindControls.Render;
using Point = System.Windows.Point;
using WPFMindControls.Node;
using System.Windows.Input;

namespace WPFMindControls.Node
{
    /// <summary>
    /// 图片结点
    /// </summary>
    public class MindImageNode : MindBaseNode
    {
        /// <summary>
        /// Signature of the handler raised after a downloaded image has been applied to a node
        /// whose NodeImageUploaded flag is still false.
        /// </summary>
        public delegate void UploadImageDelegate(NodeModel NodeModel);

        /// <summary>
        /// Invoked only from the success callback of LoadImageAsync, and only for a node not yet
        /// marked uploaded; it may be null, so the call is null-conditional.
        /// </summary>
        public UploadImageDelegate UploadImageEvent;

        private Brush _backColor;
        private Brush _borderColor;

        private NodeRender _render;

        /// <summary>
        /// Eight resize handles, all null until initAdorner builds them. leftAdorner is the only
        /// one tested for null, so whenever it is non-null the other seven are assumed to exist as
        /// well.
        /// </summary>
        public VisualAdorner leftTopAdorner;
        public VisualAdorner leftBottomAdorner;
        public VisualAdorner leftAdorner;
        public VisualAdorner rightTopAdorner;
        public VisualAdorner rightBottomAdorner;
        public VisualAdorner rightAdorner;
        public VisualAdorner topAdorner;
        public VisualAdorner bottomAdorner;
        public bool EnableResize = false;
        /// <summary>
        /// Set true once LoadImageAsync hands the node to ImageLoader, and set back to false in
        /// both the success and the failure callback; exposed through IsImageDownloading.
        /// </summary>
        bool isImageDownloading = false;
        /// <summary>
        /// The handle grabbed in StartResize; OnResize compares it by reference with the eight
        /// handle fields to decide which edges move.
        /// </summary>
        private VisualAdorner _currentAdorner;
        /// <summary>
        /// Pointer position, node location and image size captured by StartResize. Every OnResize
        /// call starts again from these snapshots plus the total pointer offset, not from the
        /// result of the previous move.
        /// </summary>
        private Point startResizingPoint;
        private double _x;
        private double _y;
        private double _width;
        private double _height;
        /// <summary>
        /// Side length of each square handle in pixels. ConfigResizingAdorner inflates the content
        /// rectangle by half of this, so the handles sit centred on the content edges.
        /// </summary>
        private static double AdornerSize = 10;
        private static Brush adornerColor = Brushes.LightSkyBlue;
        /// <summary>
        /// The smallest image width or height OnResize accepts. It is also the threshold below
        /// which AdjustImageSizeWithSameXyRatio treats the stored ImageSize as unusable.
        /// </summary>
        private static double MinImageSize = 20;

        public Brush BackColor
        {
            get
            {
                return _backColor;
            }
            set { _backColor = value; }
        }

        public Brush BorderColor
        {
            get
            {
                return _borderColor;
            }
            set { _borderColor = value; }
        }

        /// <summary>
        /// Placeholder drawn while ContentImage is null: either the bitmap passed to the
        /// constructor with isDefault true, or the loading, lost or failed bitmap supplied by
        /// ImageLoader.
        /// </summary>
        public BitmapSource DefaultImage
        {
            get; set;
        }

        /// <summary>
        /// The real picture. Once it is non-null, both render paths draw it in place of
        /// DefaultImage, and Render also stops drawing the progress ring.
        /// </summary>
        public BitmapSource ContentImage
        {
            get; set;
        }

        /// <summary>
        /// Makes each load method fetch only once. Both methods clear it on entry, and
        /// LoadImageAsync can bypass it with forceToReload.
        /// </summary>
        private bool needLoadImage = true;

        /// <summary>
        /// Written by the failure callback of LoadImageAsync; CanImageReDownLoad allows a retry
        /// only for FailedType.Failed.
        /// </summary>
        public FailedType FailedType
        {
            get; set;
        }

        /// <summary>
        /// Hit rectangles of the eight handles, recomputed by ConfigResizingAdorner from
        /// ContentRect and copied into each handle's Frame.
        /// </summary>
        public Rect LeftEdgeArea
        {
            get; private set;
        }

        public Rect RightEdgeArea
        {
            get; private set;
        }

        public Rect TopEdgeArea
        {
            get; private set;
        }

        public Rect BottomEdgeArea
        {
            get; private set;
        }

        public Rect LeftTopEdgeArea
        {
            get; private set;
        }

        public Rect RightTopEdgeArea
        {
            get; private set;
        }

        public Rect LeftBottomEdgeArea
        {
            get; private set;
        }

        public Rect RightBottomEdgeArea
        {
            get; private set;
        }

        /// <summary>
        /// Whether Render draws the loading ring. UpdateProgress turns it on only for a percentage
        /// strictly between 0 and 100.
        /// </summary>
        private bool needDrawProgress = true;

        /// <summary>
        /// A fraction from 0 to 1 passed to DrawProgress; UpdateProgress stores the percentage
        /// divided by 100, so 37 becomes 0.37.
        /// </summary>
        private double progress = 0.01;

        //进度条长宽
        private double progressDimension = 50;

        //绘制圆的颜色
        private SolidColorBrush progressBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BBBBBB"));

        /// <summary>
        /// 
        /// </summary>
        /// <param name="nodeModel"></param>
        public MindImageNode(NodeModel nodeModel, SkinInfo skin, BitmapSource image, bool isDefault = true) : base(nodeModel, skin)
        {
            // The single bitmap argument fills either the placeholder slot or the real-image slot,
            // so the other slot starts out null.
            if (isDefault)
            {
                DefaultImage = image;
            }
            else
            {
                ContentImage = image;
            }
            _render = NodeRender.GetInstance();

            // Sizing reads NodeModel.ImageSize, and falls back to ContentImage when that size is
            // too small, so it has to run after the image slot is filled. The width is capped at
            // 250, and CalculateTotalSize wraps the result into the node's full size.
            Size imageSize = AdjustImageSizeWithSameXyRatio(250);
            Size = CalculateTotalSize(imageSize);
        }

        /// <summary>
        /// Blocking fetch that the public async LoadImage runs on a worker thread. It downloads
        /// ContentImageUrl through ServerHelp, decodes and freezes the bitmap, writes it to the
        /// cache file and re-renders. An empty URL, or a null or empty buffer, leaves the node
        /// unchanged.
        /// </summary>
        private void LoadImage(NodeModel nodeModel)
        {
            if (!string.IsNullOrEmpty(nodeModel.ContentImageUrl))
            {
                ServerHelp serverHelp = new ServerHelp();
                byte[] buffer = serverHelp.DownloadImage(nodeModel.ContentImageUrl, MindNetCommon.Util.CreateImageResPath(nodeModel.Identifier));
                if (buffer != null && buffer.Length > 0)
                {
                    ContentImage = ByteArrayToBitmapImage(buffer);
                    // Bytes that do not decode leave the node as an empty download does.
                    if (ContentImage == null)
                    {
                        return;
                    }
                    // Freezing makes the bitmap created on this worker thread usable by the UI
                    // thread when Render draws it.
                    if (ContentImage.CanFreeze)
                    {
                        ContentImage.Freeze();
                    }

                    SaveImage();
                    // Redraws only when the node's map identifier matches the map currently loaded
                    // in Map, because the download can finish after a switch to another map.
                    if (this.Map.MapModel.Identifier.Equals(nodeModel.MapIdentifier))
                    {
                        // Render touches the visual, so it is marshalled from the worker thread
                        // onto the node's dispatcher.
                        Dispatcher.Invoke(() =>
                        {
                            Render();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Looks first for the node's own cached file, then for the cached file of SourceImageID,
        /// and downloads only if neither loads. needSaveImage records that a file borrowed from the
        /// source image should be copied under this node's identifier. It is reset when the
        /// download runs, because the private LoadImage already saves the image.
        /// </summary>
        public async Task LoadImage()
        {
            if (!needLoadImage)
            {
                return;
            }

            // Cleared before the first await, so a second call made while the download is still
            // running returns at once.
            needLoadImage = false;

            bool needSaveImage = false;
            string filePath = MindNetCommon.Util.GetImageNodeResFile(NodeModel.Identifier);
            // Example: when no file exists under the node's identifier and SourceImageID is set,
            // the path built from SourceImageID is read instead.
            if (!File.Exists(filePath) && !string.IsNullOrEmpty(NodeModel.SourceImageID))
            {
                filePath = MindNetCommon.Util.GetImageNodeResFile(NodeModel.SourceImageID);
                needSaveImage = true;
            }

            BitmapImage bitmapImage = null;

            //读取本地里的图片
            if (!string.IsNullOrEmpty(filePath))
            {
                // Any exception from reading the file, such as a missing or unreadable file, is
                // swallowed. bitmapImage then stays null and control moves on to the download.
                try
                {
                    bitmapImage = GetImageFromPath(filePath);
                }
                catch (Exception ex)
                {

                }

            }

            if (bitmapImage == null)
            {
                needSaveImage = false;
                // The blocking download runs on the thread pool. The method resumes after it
                // finishes and does not retry on failure.
                await Task.Run(() =>
                {
                    LoadImage(NodeModel);
                });
            }
            else
            {
                ContentImage = bitmapImage;
                Render(true);
            }

            if (needSaveImage)
            {
                // Copies the borrowed source image under this node's own identifier, so the next
                // load finds the node's file first.
                SaveImage();
            }
        }

        public bool IsImageDownloading
        {
            get
            {
                return isImageDownloading;
            }
        }

        /// <summary>
        /// Loads through the shared ImageLoader and reports progress. It returns at once and
        /// finishes through callbacks. forceToReload restarts the load: progress is reset and any
        /// running task is cancelled. If CancelTask returns false the method stops there, with
        /// needLoadImage already cleared.
        /// </summary>
        public void LoadImageAsync(bool forceToReload = false)
        {
            if (!needLoadImage && !forceToReload)
            {
                return;
            }
            needLoadImage = false;
            if (forceToReload)
            {
                progress = 0.01;
                // 如果当前节点正在从网络下载图片，那么，先通过send一个cancel消息将这个载入图片中断
                if (!ImageLoader.GetInstance().CancelTask(NodeModel))
                {
                    return;
                }
            }

            // The loading placeholder and 1% progress are set and drawn on the UI thread before
            // the request starts, so the ring appears immediately.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DefaultImage = ImageLoader.GetInstance().GetImageLoadingBitmap();
                // 从网络下载时，先显示出一个loading动画
                UpdateProgress(1);

                Render();
            });
            isImageDownloading = true;
            // The progress callback receives a percentage; each call updates the ring fraction and
            // re-renders on the UI thread.
            ImageLoader.GetInstance().LoadImage4NodeModel(NodeModel, (progress) =>
            {
                UpdateProgress(progress);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Render();
                });
            },
                (NodeModel nodeModel, BitmapImage bitmapImage) =>
                {

                    needLoadImage = false;
                    isImageDownloading = false;
                    UpdateProgress(100);
                    // The result is applied only if it belongs to this exact node model and this
                    // node's map still holds that model's map. A null bitmap leaves the current
                    // placeholder in place.
                    if (bitmapImage != null && nodeModel == NodeModel && Map.MapModel == nodeModel.MapModel)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            ContentImage = bitmapImage;

                            Render();
                        }
                        ));

                        if (!nodeModel.NodeImageUploaded)
                        {//如果是图片是从服务器上下载，则不需要再次上传服务器
                            UploadImageEvent?.Invoke(nodeModel);
                        }
                    }
                },
                (NodeModel nodeModel, FailedType failedType) =>
                {
                    // Progress 0 hides the ring. The placeholder depends on failedType: Lost gets
                    // the lost bitmap and every other type gets the failed bitmap, which OnClick
                    // later recognises in order to retry.
                    needLoadImage = false;
                    isImageDownloading = false;
                    FailedType = failedType;
                    UpdateProgress(0);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (failedType == FailedType.Lost)
                        {
                            DefaultImage = ImageLoader.GetInstance().GetImageLostBitmap();
                        }
                        else
                        {
                            DefaultImage = ImageLoader.GetInstance().GetImageFailedBitmap();
                        }

                        Render();
                    });
                });
        }

        /// <summary>
        /// True only when no real image is present and the last failure was FailedType.Failed. A
        /// Lost result or any other type is not offered for a retry here.
        /// </summary>
        public bool CanImageReDownLoad()
        {
            if (ContentImage == null && FailedType == FailedType.Failed)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// With the OnLoad cache option the whole file is read during EndInit, so the file is not
        /// held open afterwards. Freeze makes the bitmap usable from any thread. A bad path or an
        /// undecodable file throws from EndInit.
        /// </summary>
        public BitmapImage GetImageFromPath(string imagePath)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(imagePath);
            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Returns null instead of throwing when building the bitmap from the bytes fails; the
        /// caller in LoadImage checks for that null.
        /// </summary>
        public BitmapImage ByteArrayToBitmapImage(byte[] byteArray)
        {
            BitmapImage bitmapImage = null;
            try
            {
                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = new MemoryStream(byteArray);
                bitmapImage.EndInit();
            }
            catch
            {
                bitmapImage = null;
            }

            return bitmapImage;
        }

        /// <summary>
        /// 初始化可缩放的小组件
        /// </summary>
        private void initAdorner()
        {
            // A null leftAdorner means none of the eight handles exists yet. They are created with
            // an empty frame and tagged with this node, so code that finds a handle can reach its
            // owner.
            if (leftAdorner == null)
            {
                Rect emptyRect = new Rect();
                leftTopAdorner = new VisualAdorner(emptyRect, adornerColor);
                leftBottomAdorner = new VisualAdorner(emptyRect, adornerColor);
                leftAdorner = new VisualAdorner(emptyRect, adornerColor);

                rightTopAdorner = new VisualAdorner(emptyRect, adornerColor);
                rightBottomAdorner = new VisualAdorner(emptyRect, adornerColor);
                rightAdorner = new VisualAdorner(emptyRect, adornerColor);

                topAdorner = new VisualAdorner(emptyRect, adornerColor);
                bottomAdorner = new VisualAdorner(emptyRect, adornerColor);


                leftTopAdorner.Tag = this;
                leftBottomAdorner.Tag = this;
                leftAdorner.Tag = this;

                rightTopAdorner.Tag = this;
                rightBottomAdorner.Tag = this;
                rightAdorner.Tag = this;

                topAdorner.Tag = this;
                bottomAdorner.Tag = this;

            }
            // Positions the handles, then adds them to the map. ShowAdorner skips the add when
            // they are already there, so the repeated calls from OnResize create no duplicate
            // visuals. ConfigResizingAdorner can call back into this method, but only while
            // leftAdorner is still null, and that cannot happen after the block above.
            ConfigResizingAdorner();
            ShowAdorner();
        }

        /// <summary>
        /// Maps a handle to a resize cursor. Left and right give the horizontal arrow, top and
        /// bottom the vertical one, top-left and bottom-right the NW–SE diagonal, and the other two
        /// corners NE–SW. Any other object leaves the cursor unchanged.
        /// </summary>
        public void ChangeCursor(VisualAdorner adorner)
        {
            if (adorner == leftAdorner || adorner == rightAdorner)
            {
                Map.Cursor = Cursors.SizeWE;
            }
            else if (adorner == leftTopAdorner || adorner == rightBottomAdorner)
            {
                Map.Cursor = Cursors.SizeNWSE;
            }
            else if (adorner == leftBottomAdorner || adorner == rightTopAdorner)
            {
                Map.Cursor = Cursors.SizeNESW;
            }
            else if (adorner == bottomAdorner || adorner == topAdorner)
            {
                Map.Cursor = Cursors.SizeNS;
            }
        }

        /// <summary>
        /// 开始缩放插图大小
        /// </summary>
        /// <param name="point"></param>
        /// <param name="adorner"></param>
        public void StartResize(Point point, VisualAdorner adorner)
        {
            // Hands the node's pre-modification copy to the modify-check pool before the drag
            // changes anything.
            MapModel mapModel = NodeModel.MapModel;
            if (NodeModel != null && mapModel != null)
            {
                NodeModel preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
                FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(mapModel, new List<NodeModel>() { preModifiedNodeModel });
            }
            _currentAdorner = adorner;
            startResizingPoint = new Point(point.X, point.Y);
            // The image size is the content rectangle minus the margin on both sides; EndResize
            // uses the same subtraction.
            _width = ContentRect.Size.Width - margin.X * 2;
            _height = ContentRect.Size.Height - margin.Y * 2;
            _x = Location.X;
            _y = Location.Y;
        }

        /// <summary>
        /// 缩放
        /// </summary>
        /// <param name="point"></param>
        public void OnResize(Point point)
        {
            // Offsets are measured from the drag start, and every call recomputes from the
            // snapshot. For example, a start width of 200 with the pointer now 30 px to the right
            // on the right handle gives 230, whatever the moves in between.
            double dx = point.X - startResizingPoint.X;
            double dy = point.Y - startResizingPoint.Y;

            double resizingX = _x;
            double resizingY = _y;
            double resizingWidth = _width;
            double resizingHeight = _height;
            double ratio = 1;
            double tmpResizingWidth = resizingWidth;
            double tmpResizingHeight = resizingHeight;
            // Side handles change one dimension freely and so can change the aspect ratio. The
            // left and top handles also move the origin by the same offset, which keeps the
            // opposite edge in place.
            if (_currentAdorner == leftAdorner)
            {
                resizingWidth -= dx;
                resizingX += dx;
            }
            else if (_currentAdorner == rightAdorner)
            {
                resizingWidth += dx;
            }
            else if (_currentAdorner == leftTopAdorner)
            {
                // Corner handles keep the aspect ratio: the ratio of new width to old width scales
                // the height too. For top-left, width 200, height 100 and dx -20 give width 220,
                // ratio 1.1 and height 110, with X moved 20 left and Y 10 up, so the bottom-right
                // corner stays fixed.
                tmpResizingWidth = resizingWidth - dx;
                // When the start width is zero, ratio stays 1 instead of being divided by zero.
                if (resizingWidth != 0)
                {
                    ratio = tmpResizingWidth / resizingWidth;
                }
                resizingWidth = tmpResizingWidth;
                resizingX += dx;

                tmpResizingHeight = resizingHeight * ratio;
                resizingY = resizingY + resizingHeight - tmpResizingHeight;
                resizingHeight = tmpResizingHeight;

            }
            else if (_currentAdorner == rightBottomAdorner)
            {
                // Only width and height change and the origin stays, so the top-left corner is the
                // anchor. Vertical pointer movement is ignored by every corner handle.
                tmpResizingWidth = resizingWidth + dx;
                if (resizingWidth != 0)
                {
                    ratio = tmpResizingWidth / resizingWidth;
                }

                resizingWidth = resizingWidth + dx;
                resizingHeight = resizingHeight * ratio;
            }
            else if (_currentAdorner == leftBottomAdorner)
            {
                // X follows the pointer and the height scales while Y stays, so the top-right
                // corner is the anchor.
                tmpResizingWidth = resizingWidth - dx;
                if (resizingWidth != 0)
                {
                    ratio = tmpResizingWidth / resizingWidth;
                }

                resizingWidth = tmpResizingWidth;
                resizingX = resizingX + dx;
                resizingHeight = resizingHeight * ratio;
            }
            else if (_currentAdorner == rightTopAdorner)
            {
                // Y moves up by the height gained, so the bottom-left corner is the anchor.
                tmpResizingWidth = resizingWidth + dx;
                if (resizingWidth != 0)
                {
                    ratio = tmpResizingWidth / resizingWidth;
                }
                resizingWidth = tmpResizingWidth;

                tmpResizingHeight = resizingHeight * ratio;
                resizingY = resizingY + resizingHeight - tmpResizingHeight;
                resizingHeight = tmpResizingHeight;
            }
            else if (_currentAdorner == bottomAdorner)
            {
                resizingHeight = resizingHeight + dy;
            }
            else if (_currentAdorner == topAdorner)
            {
                resizingHeight = resizingHeight - dy;
                resizingY = resizingY + dy;
            }

            // A move that would make either side smaller than MinImageSize is ignored, and the
            // node keeps the last accepted size. Dragging past the opposite edge gives a negative
            // width and is rejected the same way.
            if (resizingWidth < MinImageSize || resizingHeight < MinImageSize)
            {
                return;
            }

            Location = new Point(resizingX, resizingY);
            Size = CalculateTotalSize(new Size(resizingWidth, resizingHeight));

            // initAdorner repositions the handles around the new ContentRect and makes sure they
            // are on the map before the redraw.
            initAdorner();
            Render();
        }

        /// <summary>
        /// Compares the final image size with NodeModel.ImageSize. Only if it changed does it store
        /// the size truncated to int, clear NodeImageUploaded, save through NodeRepository and lay
        /// the map out again with this node focused.
        /// </summary>
        public void EndResize()
        {
            double newWidth = ContentRect.Size.Width - margin.X * 2;
            double newHeight = ContentRect.Size.Height - margin.Y * 2;
            int oldWidth = NodeModel.ImageSize.Key;
            int oldHeight = NodeModel.ImageSize.Value;
            // The double sizes are compared with the stored ints, so any fractional part counts as
            // a change: 230.5 against 230 leads to a save of 230.
            if (oldWidth != newWidth || oldHeight != newHeight)
            {
                KeyValuePair<int, int> imageSize = new KeyValuePair<int, int>((int)newWidth, (int)newHeight);
                NodeModel.ImageSize = imageSize;
                NodeModel.NodeImageUploaded = false;
                NodeRepository nodeRepository = new NodeRepository(Map.DatabaseType);
                nodeRepository.SaveToDatabase(NodeModel);
                Map.RenderWithFocusNode(this);
                // For a map stored locally, a high-priority modification check runs right after
                // the save.
                if (Map != null && Map.DatabaseType == DatabaseType.Local)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.High);
                }
            }

            // This check against the local database runs at the end of every resize, whether the
            // size changed or not.
            MapModel mapModel = NodeModel.MapModel;
            if (NodeModel != null && mapModel != null)
            {
                FileModifyCheckManager.GetInstance().CheckFileModifyState(mapModel, DatabaseType.Local, ModifyPriority.High);
            }

            Render();
        }

        /// <summary>
        /// Takes a percentage. Both 0 (failure) and 100 (success) hide the ring; anything strictly
        /// between shows it. The parameter shadows the field, which is why the assignment uses
        /// this.progress.
        /// </summary>
        private void UpdateProgress(double progress)
        {
            this.progress = progress / 100;
            if (progress > 0 && progress < 100)
            {
                needDrawProgress = true;
            }
            else
            {
                needDrawProgress = false;
            }
        }

        #region drawing
        /// <summary>
        /// Redraws the whole node into its own drawing: an optional hover frame, the border and
        /// background, the real or placeholder image, the progress ring and, when selected, a
        /// dashed frame with handles. Nothing is drawn while DisableRender is set.
        /// </summary>
        public override void Render(bool renderEditor = true)
        {
            if (DisableRender)
            {
                return;
            }
            using (DrawingContext context = RenderOpen())
            {
                Size totalSize = ContentRect.Size;

                MaterialDrawer drawer = _render.MaterialDrawer;
                // The hover frame is drawn only when the node is not selected, so the dashed
                // selection frame takes its place.
                if (Hovered && !Selected)
                {
                    double hoverGap = _hoverGap;

                    // Brushes and pens are frozen once built, which lets WPF skip change tracking
                    // for them while rendering.
                    Brush brush = new SolidColorBrush(Color.FromArgb(130, 68, 192, 255));
                    if (brush.CanFreeze)
                    {
                        brush.Freeze();
                    }

                    Pen pen = new Pen(brush, hoverGap);
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }
                    Rect rect = this.getBorderRect(hoverGap);
                    context.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));
                    drawer.DrawRoundedRectangle(rect, _BorderRadius, Brushes.Transparent, pen, context);
                }

                BitmapSource image = ContentImage;
                bool defaultImage = false;
                // A real image turns the ring off, even if a download is still reporting progress.
                if (ContentImage == null)
                {
                    image = DefaultImage;
                    defaultImage = true;
                }
                else
                {
                    needDrawProgress = false;
                }

                Point location = Location;
                // When the fold button is on the left, all drawing shifts right by the button's
                // size to leave room for it.
                if (FoldBtnPosition == FoldBtnPosition.Left && FoldedBtn != null)
                {
                    location = new Point(Location.X + foldBtnSize, Location.Y);
                }
                Rect imageRect = new Rect(location.X + margin.X, location.Y + margin.Y, totalSize.Width - 2 * margin.X, totalSize.Height - 2 * margin.Y);


                SolidColorBrush backgroundBrush = null;
                // Placeholders are never stretched. They sit on a light grey background at natural
                // size, or scaled down with their own aspect ratio to fit 10 px inside the image
                // area, and centred. Real images fill the whole area.
                if (defaultImage)
                {
                    backgroundBrush = new SolidColorBrush(Color.FromArgb(255, 232, 232, 232));
                    if (image.Width > imageRect.Width - 10 || image.Height > imageRect.Height - 10)
                    {
                        double height = 0;
                        double width = 0;
                        // The aspect ratios decide which side limits the fit. In a 290x90 area the
                        // inner box is 280x80, ratio 3.5, so a 100x100 placeholder is limited by
                        // height and becomes 80x80, offset 105 from the left.
                        if ((imageRect.Width - 10) / (imageRect.Height - 10) > image.Width / image.Height)
                        {
                            height = imageRect.Height - 10;
                            width = height * (image.Width / image.Height);
                        }
                        else
                        {
                            width = imageRect.Width - 10;
                            height = width * (image.Height / image.Width);
                        }

                        width = Math.Round(width);
                        height = Math.Round(height);

                        imageRect = new Rect(imageRect.X + Math.Round((imageRect.Width - width) / 2), imageRect.Y + Math.Round((imageRect.Height - height) / 2), width, height);
                    }
                    else
                    {
                        double imageHeight = image.Height;
                        double imageWidth = image.Width;

                        imageRect = new Rect(imageRect.X + Math.Round((imageRect.Width - imageWidth) / 2), imageRect.Y + Math.Round((imageRect.Height - imageHeight) / 2), imageWidth, imageHeight);
                    }
                }

                if (backgroundBrush != null && backgroundBrush.CanFreeze)
                {
                    backgroundBrush.Freeze();
                }

                // For a real image backgroundBrush stays null, so the rounded rectangle shows only
                // its 2 px border.
                Pen borderPen = new Pen(BorderColor, 2);
                if (borderPen.CanFreeze)
                {
                    borderPen.Freeze();
                }

                drawer.DrawRoundedRectangle(new Rect(location, totalSize), _BorderRadius, backgroundBrush, borderPen, context);

                if (image != null)
                {
                    drawer.DrawImage(image, imageRect, context);

                    // The failed placeholder is recognised by that text in DefaultImage's string
                    // form, and DrawText adds text over it.
                    if (ContentImage == null && DefaultImage.ToString().Contains("img_loadfailed_default"))
                    {
                        drawer.DrawText(imageRect, context);
                    }
                }

                #region 进度条绘制
                // A ring under 15 px (a node side under 60 px) is not drawn; the selection frame
                // below still is.
                if (needDrawProgress && Math.Min(totalSize.Width, totalSize.Height) >= 60)
                {
                    //根据长宽比绘制进度条
                    int fontSize = 16;
                    // When either side is under 200 px, ring and font shrink by the shorter side
                    // divided by 200. A 120 px side gives 0.6, so the ring is 30 px and the font 9
                    // after int truncation.
                    if (totalSize.Width < 200 || totalSize.Height < 200)
                    {
                        double times = Math.Min(totalSize.Width, totalSize.Height) / 200 ;
                        progressDimension = 50 * times;
                        fontSize = (int)(16 * times);
                    }
                    else
                    {
                        progressDimension = 50;
                    }

                    //绘制文字
                    FormattedText formattedText = new FormattedText("加载中", System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Arial"), fontSize, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BBBBBB")));

                    Size textSize = new Size(formattedText.Width, formattedText.Height);
                    bool drawText = true;
                    double drawTextGap = 5;
                    // The caption is kept only if the ring, 10 px of spacing, the text height and
                    // the 5 px gap together are less than the node height, and the font size is
                    // above 4.
                    if (progressDimension + 10 + textSize.Height + drawTextGap < totalSize.Height && fontSize > 4)
                    {
                        drawText = true;
                    }
                    else
                    {
                        drawText = false;
                    }

                    double x = (totalSize.Width - progressDimension) / 2;
                    double y = (totalSize.Height - progressDimension) / 2;

                    //如果在正中画进度条，则文字画不下，则画于进度条上一点，总的高度刚好能包容
                    if (drawText)
                    {
                        y = (totalSize.Height - (progressDimension + 10 + textSize.Height)) / 2;
                    }

                    // The ring frame uses the border pen. x and y are relative to the node, so
                    // location is added to both.
                    drawer.DrawRoundedRectangle(new Rect(new Point(location.X + x, location.Y + y), new Size(progressDimension, progressDimension)), _BorderRadius, Brushes.Transparent, borderPen, context);

                    Rect progressRect = new Rect(new Point(location.X + x, location.Y + y), new Size(progressDimension, progressDimension));
                    drawer.DrawProgress(progressRect, progress, progressBrush, context);
                    if (drawText)
                    {
                        drawer.DrawProgressText(progressRect, formattedText, context);
                    }
                }
                #endregion

                // Handles are repositioned on every selected render, so they follow ContentRect
                // after a move or resize.
                if (Selected)
                {
                    ConfigResizingAdorner();
                    Rect rect = ContentRect;
                    context.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));
                    Pen pen = new Pen(adornerColor, 1);
                    pen.DashStyle = new DashStyle(new List<double> { 3, 6 }, 2);
                    if (pen.CanFreeze)
                    {
                        pen.Freeze();
                    }
                    drawer.DrawRoundedRectangle(rect, _BorderRadius, Brushes.Transparent, pen, context);
                    RenderAdorner();
                }

                context.Close();
            }

            // The base class render runs after this node's drawing context has been closed by the
            // using block.
            base.Render();
        }
        #endregion

        /// <summary>
        /// Clicking a node that shows the failed placeholder forces a new download; other clicks do
        /// nothing here.
        /// </summary>
        public override void OnClick()
        {
            if (ContentImage == null && DefaultImage.ToString().Contains("img_loadfailed_default"))
            {
                LoadImageAsync(true);
            }
        }

        /// <summary>
        /// 图片结点的渲染重载方法
        /// 这里会执行缓存逻辑
        /// </summary>
        /// <param name="context"></param>
        public override void RenderInContext(DrawingContext context)
        {
            // Draws the same border, background and image as Render into a context the caller
            // supplies, but without the hover frame, progress ring, failed text or selection
            // handles, and without freezing brushes or pens.
            Size totalSize = ContentRect.Size;

            MaterialDrawer drawer = _render.MaterialDrawer;

            BitmapSource image = ContentImage;
            bool defaultImage = false;
            if (ContentImage == null)
            {
                image = DefaultImage;
                defaultImage = true;
            }

            Point location = Location;
            if (FoldBtnPosition == FoldBtnPosition.Left && FoldedBtn != null)
            {
                location = new Point(Location.X + foldBtnSize, Location.Y);
            }
            Rect imageRect = new Rect(location.X + margin.X, location.Y + margin.Y, totalSize.Width - 2 * margin.X, totalSize.Height - 2 * margin.Y);


            SolidColorBrush backgroundBrush = null;
            if (defaultImage)
            {
                backgroundBrush = new SolidColorBrush(Color.FromArgb(255, 232, 232, 232));
                if (image.Width > imageRect.Width - 10 || image.Height > imageRect.Height - 10)
                {
                    double height = 0;
                    double width = 0;
                    if ((imageRect.Width - 10) / (imageRect.Height - 10) > image.Width / image.Height)
                    {
                        height = imageRect.Height - 10;
                        width = height * (image.Width / image.Height);
                    }
                    else
                    {
                        width = imageRect.Width - 10;
                        height = width * (image.Height / image.Width);
                    }

                    width = Math.Round(width);
                    height = Math.Round(height);

                    imageRect = new Rect(imageRect.X + Math.Round((imageRect.Width - width) / 2), imageRect.Y + Math.Round((imageRect.Height - height) / 2), width, height);
                }
                else
                {
                    double imageHeight = image.Height;
                    double imageWidth = image.Width;

                    imageRect = new Rect(imageRect.X + Math.Round((imageRect.Width - imageWidth) / 2), imageRect.Y + Math.Round((imageRect.Height - imageHeight) / 2), imageWidth, imageHeight);
                }
            }

            drawer.DrawRoundedRectangle(new Rect(location, totalSize), _BorderRadius, backgroundBrush, new Pen(BorderColor, 2), context);

            if (image != null)
            {
                drawer.DrawImage(image, imageRect, context);
            }

            base.RenderInContext(context);
        }

        /// <summary>
        /// Stores the skin and passes it to every child inside one data transaction; this node is
        /// not redrawn here.
        /// </summary>
        public override void SetSkinInfo(SkinInfo skinInfo, PageLayoutType oldPageLayoutType, Business.Enum.PageLayoutType newPageLayoutType)
        {
            Skin = skinInfo;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                foreach (MindBaseNode childNode in ChildNodes)
                {
                    childNode.SetSkinInfo(skinInfo, oldPageLayoutType, newPageLayoutType);
                }
            });

        }
        /// <summary>
        /// Recomputes the node size from NodeModel.ImageSize with the same 250 px width cap the
        /// constructor uses.
        /// </summary>
        public void AdjustImageSize()
        {
            Size imageSize = AdjustImageSizeWithSameXyRatio(250);
            Size = CalculateTotalSize(imageSize);
        }

        /// <summary>
        /// If both stored sides are at least MinImageSize, they are returned unchanged and maxWidth
        /// is not applied. Otherwise a size is taken from ContentImage, or 250x250 without one; a
        /// side under the minimum is lifted to 25 with the ratio kept; the width is capped at
        /// maxWidth; and the result is written back to the model and saved.
        /// </summary>
        private Size AdjustImageSizeWithSameXyRatio(int maxWidth)
        {
            // The pre-change copy is taken before ImageSize is overwritten below.
            NodeModel preModifiedNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            double imageWidth = NodeModel.ImageSize.Key;
            double imageHeight = NodeModel.ImageSize.Value;
            if (imageHeight < MinImageSize || imageWidth < MinImageSize)
            {
                if (ContentImage != null)
                {
                    imageWidth = ContentImage.Width;
                    imageHeight = ContentImage.Height;
                }
                else
                {
                    imageWidth = 250;
                    imageHeight = 250;
                }

                if (imageHeight < MinImageSize || imageWidth < MinImageSize)
                {
                    double ratio = imageWidth / imageHeight;
                    // Example: a 10x40 image has a usable height but a width under 20. Width
                    // becomes 25 and height becomes round(25 / 0.25) = 100.
                    if (imageHeight < MinImageSize || (imageHeight < imageWidth && imageWidth < MinImageSize))
                    {
                        imageHeight = MinImageSize + 5;
                        imageWidth = Math.Round(imageHeight * ratio);
                    }
                    else
                    {
                        imageWidth = MinImageSize + 5;
                        imageHeight = Math.Round(imageWidth / ratio);
                    }
                }

                double imageHeightRatio = imageHeight / imageWidth;
                //如果宽太大，则按比例缩小
                if (imageWidth > maxWidth)
                {
                    imageWidth = maxWidth;
                    imageHeight = imageWidth * imageHeightRatio;
                }

                // Stored as ints, so fractional sizes are truncated.
                NodeModel.ImageSize = new KeyValuePair<int, int>((int)imageWidth, (int)imageHeight);

                // Without a Map the new size is only stored on the model; the pool update, the
                // save and the modification check are skipped.
                if(Map != null)
                {
                    FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel?.MapModel, new List<NodeModel>() { preModifiedNodeModel });
                    DataInstanceManager.DataTransactionChangeAction(()=> {
                        SaveData();
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel?.MapModel, Map.DatabaseType, ModifyPriority.High);
                    });
                }

                return new Size(imageWidth, imageHeight);
            }
            else
            {
                return new Size(imageWidth, imageHeight);
            }
        }

        /// <summary>
        /// Handles are created and shown only for a node that is on a map and has a Parent; any
        /// other node gets the base selection without them.
        /// </summary>
        public override void Select()
        {
            base.Select();
            if (Map != null && Parent != null)
            {
                initAdorner();
                Render();
            }
        }

        /// <summary>
        /// Removes the handles from the map, then redraws without the selection frame.
        /// </summary>
        public override void UnSelect()
        {
            base.UnSelect();
            HideAdorner();
            Render();
        }

        /// <summary>
        /// Redraws so the hover frame appears; Render does not draw it while the node is selected.
        /// </summary>
        public override void Hover()
        {
            base.Hover();
            Render();
        }

        public override void UnHover()
        {
            base.UnHover();
            Render();
        }

        /// <summary>
        /// The connector leaves from the bottom centre in vertical layout and from the middle of
        /// the right edge in horizontal layout. Other layouts give (0, 0). Both coordinates are
        /// rounded to whole pixels.
        /// </summary>
        public override Point GetDrawLineStartPoint()
        {
            double x = 0;
            double y = 0;
            if (Map.MapModel.LayoutType == PageLayoutType.VertiLayout)
            {
                x = Width / 2 + Location.X;
                y = Location.Y + Height;
            }
            else if (Map.MapModel.LayoutType == PageLayoutType.HoriLayout)
            {
                x = Location.X + Width;
                y = Location.Y + Height / 2;
            }
            x = Math.Round(x);
            y = Math.Round(y);
            return new Point(x, y);
        }

        /// <summary>
        /// The connector arrives at the top centre in vertical layout or the middle of the left
        /// edge in horizontal layout, mirroring the start point.
        /// </summary>
        public override Point GetDrawLineEndPoint()
        {
            double x = 0;
            double y = 0;

            if (Map.MapModel.LayoutType == PageLayoutType.VertiLayout)
            {
                x = Width / 2 + Location.X;
                y = Location.Y;
            }
            else if (Map.MapModel.LayoutType == PageLayoutType.HoriLayout)
            {
                x = Location.X;
                y = Location.Y + Height / 2;
            }

            x = Math.Round(x);
            y = Math.Round(y);
            return new Point((int)x, y);
        }
        /// <summary>
        /// 图片的临时文件夹
        /// </summary>
        /// <returns></returns>
        private string getImagePath()
        {
            // Returns the first entry in the Images folder under roaming application data whose
            // path contains the node identifier. It returns null when the folder does not exist or
            // nothing matches.
            string tempImagePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MindNetAPP\\MindNet\\1.0.0.0\\Images";


            if (Directory.Exists(tempImagePath))
            {
                string imagePath = Directory.GetFileSystemEntries(tempImagePath).FirstOrDefault(p => p.Contains(NodeModel.Identifier));
                return imagePath;
            }

            return null;
        }

        /// <summary>
        /// Wraps the source in a TransformedBitmap rotated by Angle degrees; the item is read as a
        /// BitmapSource.
        /// </summary>
        public ImageSource RotateImage(ImageSource item, int Angle)
        {
            BitmapSource bs = item as BitmapSource;
            TransformedBitmap tb = new TransformedBitmap();
            tb.BeginInit();
            tb.Source = bs;
            RotateTransform transform = new RotateTransform(Angle);
            tb.Transform = transform;
            tb.EndInit();
            bs = tb;
            return bs;
        }
        
        /// <summary>
        /// 保存图片到磁盘
        /// </summary>
        public void SaveImage()
        {
            // Writes ContentImage as the node identifier plus .png in the image cache folder,
            // creating the folder first. The compressed bytes from NodeRepository are preferred;
            // if compression throws or returns nothing, the bitmap is PNG-encoded directly. Every
            // failure is published as an error message instead of being thrown.
            try
            {

                //获得应用数据文件夹
                string tempImagePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MindNetAPP\\MindNet\\1.0.0.0\\Images";
                string imagePath = tempImagePath + "\\" + NodeModel.Identifier + ".png";
                if (!Directory.Exists(tempImagePath))
                {
                    Directory.CreateDirectory(tempImagePath);
                }

                // Encoding works on a copy of the current value, not on ContentImage itself.
                BitmapSource tempBitmapSource = ContentImage.CloneCurrentValue();

                try
                {
                    byte[] imageBuffer = NodeRepository.CompressBitmapSourceToLessThanOneMB(tempBitmapSource);
                    if (imageBuffer != null && imageBuffer.Length > 0)
                    {
                        SaveByteIntoFile(imageBuffer, imagePath);

                        // A successful compressed write returns here, skipping the direct PNG
                        // fallback.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    TrackedMessage message = new TrackedMessage("保存图片出错", MessageType.Error, ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }

                SaveBitmapImageIntoFile(tempBitmapSource, imagePath);
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("保存图片出错", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);

            }

        }

        /// <summary>
        /// Deletes the first cache entry whose path contains the node identifier, whatever its
        /// extension. Errors are published as messages, not thrown.
        /// </summary>
        public void DeleteImage()
        {
            try
            {
                string tempImagePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MindNetAPP\\MindNet\\1.0.0.0\\Images";
                if (Directory.Exists(tempImagePath))
                {
                    string imagePath = Directory.GetFileSystemEntries(tempImagePath).FirstOrDefault(p => p.Contains(NodeModel.Identifier));
                    if(!string.IsNullOrEmpty(imagePath))
                    {
                        File.Delete(imagePath);
                    }                    
                }
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("删除图片出错", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }
        /// <summary>
        /// Encodes a single PNG frame and overwrites any existing file; write errors are logged
        /// only.
        /// </summary>
        private void SaveBitmapImageIntoFile(BitmapSource bitmapImage, string filePath)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch(Exception e)
            {
                Logger.LogException("保存图片至本地时出错！", e);
            }
        }

        /// <summary>
        /// Overwrites any existing file with the given bytes. Errors are logged and not thrown.
        /// </summary>
        private void SaveByteIntoFile(byte[] buffer, string filePath)
        {
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    fileStream.Write(buffer, 0, buffer.Length);
                    fileStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("保存图片至本地时出错！", ex);
            }

        }
        /// <summary>
        /// If the handles do not exist yet, initAdorner creates them and calls back here, so this
        /// call returns. Otherwise each 10 px handle is placed on the corners and side midpoints of
        /// ContentRect inflated by 5. For a 200x100 ContentRect at (0, 0), rect is (-5, -5)
        /// 210x110, the top-left handle is at (-5, -5) and the right handle at (195, 45).
        /// </summary>
        public void ConfigResizingAdorner()
        {
            if (leftAdorner == null)
            {
                initAdorner();
                return;
            }

            double intersetion = AdornerSize / 2;
            Rect rect = Rect.Inflate(ContentRect, new Size(intersetion, intersetion));

            Size adornerSize = new Size(AdornerSize, AdornerSize);
            double widthHalf = Math.Round(((rect.Width - AdornerSize) / 2));
            double heightHalf = Math.Round(((rect.Height - AdornerSize) / 2));


            LeftTopEdgeArea = new Rect(rect.Location, adornerSize);
            RightTopEdgeArea = new Rect(new Point(rect.X + rect.Width - AdornerSize, rect.Y), adornerSize);


            LeftBottomEdgeArea = new Rect(new Point(rect.X, rect.Y + rect.Height - AdornerSize), adornerSize);
            RightBottomEdgeArea = new Rect(new Point(rect.X + rect.Width - AdornerSize, rect.Y + rect.Height - AdornerSize), adornerSize);

            LeftEdgeArea = new Rect(new Point(rect.X, rect.Y + heightHalf), adornerSize);
            RightEdgeArea = new Rect(new Point(rect.X + rect.Width - AdornerSize, rect.Y + heightHalf), adornerSize);
            TopEdgeArea = new Rect(new Point(rect.X + widthHalf, rect.Y), adornerSize);
            BottomEdgeArea = new Rect(new Point(rect.X + widthHalf, rect.Y + rect.Height - AdornerSize), adornerSize);

            leftAdorner.Frame = this.LeftEdgeArea;
            leftTopAdorner.Frame = this.LeftTopEdgeArea;
            leftBottomAdorner.Frame = this.LeftBottomEdgeArea;

            rightAdorner.Frame = this.RightEdgeArea;
            rightTopAdorner.Frame = this.RightTopEdgeArea;
            rightBottomAdorner.Frame = this.RightBottomEdgeArea;

            topAdorner.Frame = this.TopEdgeArea;
            bottomAdorner.Frame = this.BottomEdgeArea;
        }

        /// <summary>
        /// Adds all eight handles only while leftAdorner is not yet on the map, so repeated calls
        /// add no duplicates.
        /// </summary>
        public void ShowAdorner()
        {
            if (Map != null && leftAdorner != null && !Map.ContainVisual(leftAdorner))
            {
                Map.AddVisual(leftAdorner);
                Map.AddVisual(leftTopAdorner);
                Map.AddVisual(leftBottomAdorner);

                Map.AddVisual(rightAdorner);
                Map.AddVisual(rightTopAdorner);
                Map.AddVisual(rightBottomAdorner);

                Map.AddVisual(topAdorner);
                Map.AddVisual(bottomAdorner);
            }
        }

        /// <summary>
        /// Removes all eight handles from the map; with no map or no handles it does nothing.
        /// </summary>
        public void HideAdorner()
        {
            if (Map != null && leftAdorner != null)
            {
                Map.RemoveVisual(leftAdorner);
                Map.RemoveVisual(leftTopAdorner);
                Map.RemoveVisual(leftBottomAdorner);

                Map.RemoveVisual(rightAdorner);
                Map.RemoveVisual(rightTopAdorner);
                Map.RemoveVisual(rightBottomAdorner);

                Map.RemoveVisual(topAdorner);
                Map.RemoveVisual(bottomAdorner);
            }
        }

        /// <summary>
        /// Expects the handles to exist. Render calls this only after ConfigResizingAdorner, which
        /// creates them when they are missing.
        /// </summary>
        public void RenderAdorner()
        {
            leftAdorner.Render();
            leftTopAdorner.Render();
            leftBottomAdorner.Render();

            rightAdorner.Render();
            rightTopAdorner.Render();
            rightBottomAdorner.Render();

            topAdorner.Render();
            bottomAdorner.Render();
        }
    }
}
