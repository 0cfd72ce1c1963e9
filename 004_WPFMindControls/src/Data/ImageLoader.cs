/*
 * Loads node images in two stages with a cap on how many run at once. A request first joins a
 * local queue. When a slot is free, the newest waiting task moves into the local pool and reads
 * its image from disk on a background task. If that read fails, the task moves to the remote queue
 * and pool and is downloaded instead. Four observable collections hold all this state under one
 * lock, and their CollectionChanged handlers do the scheduling, so adding to a queue or removing
 * from a pool is what starts the next task.
 */
namespace WPFMindControls.Data
{
    using Business.BusinessModel;
    using Business.ICloud;
    using Common;
    using Infrastucture;
    using Infrastucture.EventNames;
    using Microsoft.Practices.Prism.Events;
    using MindNetCommon;
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Outcome passed to a caller's failure callback: Lost when there is neither an existing local
    /// file nor a URL to try, Failed when the download fails or queuing throws.
    /// </summary>
    public enum FailedType
    {
        None,
        Lost,
        Failed
    }

    /// <summary>
    /// Caller-facing failure report; the loader never raises it after a local miss, because that
    /// case still falls back to the server.
    /// </summary>
    public delegate void ImageLoadFaildResult(NodeModel nodeModel, FailedType failedType);

    /// <summary>
    /// Internal success report from a task; loadType tells the loader which pool to free.
    /// </summary>
    public delegate void ImageLoadSucceedCallback(NodeModel nodeModel, BitmapImage bitmapImage, LoadType loadType);

    /// <summary>
    /// Caller-facing success report, invoked before the task's pool slot is released.
    /// </summary>
    public delegate void ImageLoadSuccessResult(NodeModel nodeModel, BitmapImage bitmapImage);

    /// <summary>
    /// Single shared scheduler reached through GetInstance; its constructor is private.
    /// </summary>
    public class ImageLoader
    {
        /// <summary>
        /// Applies to each pool separately, so up to three disk reads and three downloads can run
        /// at the same time.
        /// </summary>
        private const int MaxConcurrentTasks = 3;
        /// <summary>
        /// Set while CancelAllTasks runs; new requests are ignored and finishing tasks leave the
        /// collections alone until it is cleared again.
        /// </summary>
        private bool isClearing;
        private static ImageLoader instance;
        /// <summary>
        /// Guards all four collections. C# locks are re-entrant, so a CollectionChanged handler
        /// fired by an Add or Remove made under the lock can take it again on the same thread.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Queues hold tasks waiting for a slot; the pools below hold tasks whose load has been
        /// started.
        /// </summary>
        private readonly ObservableCollection<ImageLoadTask> LocalImageLoadTaskQueue = new ObservableCollection<ImageLoadTask>();
        private readonly ObservableCollection<ImageLoadTask> RemoteImageLoadTaskQueue = new ObservableCollection<ImageLoadTask>();
        private readonly ObservableCollection<ImageLoadTask> LocalImageTaskPool = new ObservableCollection<ImageLoadTask>();
        private readonly ObservableCollection<ImageLoadTask> RemoteImageTaskPool = new ObservableCollection<ImageLoadTask>();

        /// <summary>
        /// Wiring these handlers is what drives scheduling: queue Add events and pool Remove events
        /// each try to start the next task.
        /// </summary>
        private ImageLoader()
        {
            this.LocalImageLoadTaskQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(this.LocalImageLoadTaskQueue_CollectionChanged);
            this.RemoteImageLoadTaskQueue.CollectionChanged += new NotifyCollectionChangedEventHandler(this.RemoteImageLoadTaskQueue_CollectionChanged);
            this.LocalImageTaskPool.CollectionChanged += new NotifyCollectionChangedEventHandler(this.LocalImageTaskPool_CollectionChanged);
            this.RemoteImageTaskPool.CollectionChanged += new NotifyCollectionChangedEventHandler(this.RemoteImageTaskPool_CollectionChanged);
        }

        /// <summary>
        /// Empties both queues, cancels each running task so its callbacks are detached, then
        /// empties the pools. Clear raises a Reset action, which none of the handlers act on, so
        /// nothing new is started.
        /// </summary>
        public void CancelAllTasks()
        {
            this.isClearing = true;
            try
            {
                lock (this.locker)
                {
                    this.RemoteImageLoadTaskQueue.Clear();
                    this.LocalImageLoadTaskQueue.Clear();
                    foreach (ImageLoadTask task in this.RemoteImageTaskPool)
                    {
                        task.Cancel();
                    }
                    this.RemoteImageTaskPool.Clear();
                    foreach (ImageLoadTask task in this.LocalImageTaskPool)
                    {
                        task.Cancel();
                    }
                    this.LocalImageTaskPool.Clear();
                }
                // The flag is reset on both the normal and the exception path so later loads are
                // not blocked.
                this.isClearing = false;
            }
            catch (Exception)
            {
                this.isClearing = false;
            }
        }

        /// <summary>
        /// Cancels a pending or running download matched by Identifier rather than by reference,
        /// looking in the remote queue and then the remote pool. It returns true whether or not a
        /// match was found, and false only when an exception is published.
        /// </summary>
        public bool CancelTask(NodeModel nodeModel)
        {
            try
            {
                lock (this.locker)
                {
                    ImageLoadTask task = this.RemoteImageLoadTaskQueue.FirstOrDefault<ImageLoadTask>(p => p.NodeModel.Identifier.Equals(nodeModel.Identifier));
                    if (task != null)
                    {
                        task.Cancel();
                        // Removing from a queue raises Remove, which the queue handlers ignore, so
                        // no replacement starts here.
                        this.RemoteImageLoadTaskQueue.Remove(task);
                        return true;
                    }
                    task = this.RemoteImageTaskPool.FirstOrDefault<ImageLoadTask>(p => p.NodeModel.Identifier.Equals(nodeModel.Identifier));
                    if (task != null)
                    {
                        task.Cancel();
                        // Removing from the pool raises Remove, so the pool handler may start the
                        // next waiting download at once.
                        this.RemoteImageTaskPool.Remove(task);
                        return true;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                TrackedMessage message = new TrackedMessage("取消图片下载任务时出错！", MessageType.Error, exception);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                return false;
            }
        }

        /// <summary>
        /// Creates the single instance on the first call and returns the same one afterwards.
        /// </summary>
        public static ImageLoader GetInstance()
        {
            if (instance == null)
            {
                instance = new ImageLoader();
            }
            return instance;
        }

        /// <summary>
        /// This method and the two below each return a new BitmapImage built from a pack URI that
        /// points into the application's compiled resources, so callers get a fresh object every
        /// time.
        /// </summary>
        public BitmapImage GetImageFailedBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loadfailed_default@2x.png", UriKind.Absolute));
        }

        public BitmapImage GetImageLoadingBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loading_default@2x.png", UriKind.Absolute));
        }

        public BitmapImage GetImageLostBitmap()
        {
            return new BitmapImage(new Uri("pack://application:,,,/MindNetForWPF;component/Resource/Img/ImageNode/img_loss_default@2x.png", UriKind.Absolute));
        }

        /// <summary>
        /// Entry point for callers. It only decides whether anything can be loaded and whether the
        /// node already has a task; the task works out the file path again when it runs. Calls made
        /// while isClearing is set return without any callback.
        /// </summary>
        public void LoadImage4NodeModel(NodeModel nodeModel, ImageProgress imageProgress, ImageLoadSuccessResult successCallback, ImageLoadFaildResult failedCallback)
        {
            try
            {
                if (!this.isClearing)
                {
                    // Tries the node's own resource path, then the resource file for its
                    // Identifier, then the file for SourceImageID, keeping the first that exists.
                    // For example, a node whose own file is missing but whose SourceImageID file
                    // exists ends with that file.
                    string resFile = Util.CreateImageResPath(nodeModel.Identifier);
                    if (!File.Exists(resFile) && !string.IsNullOrEmpty(nodeModel.Identifier))
                    {
                        resFile = Util.GetImageNodeResFile(nodeModel.Identifier);
                    }
                    if (!File.Exists(resFile) && !string.IsNullOrEmpty(nodeModel.SourceImageID))
                    {
                        resFile = Util.GetImageNodeResFile(nodeModel.SourceImageID);
                    }
                    string imageUrl = nodeModel.ContentImageUrl;
                    // Lost is reported only when no candidate file exists and there is no URL. If
                    // a URL exists, the task still starts with the local stage and falls back to
                    // the download.
                    if ((string.IsNullOrEmpty(resFile) || !File.Exists(resFile)) && string.IsNullOrEmpty(imageUrl))
                    {
                        if (failedCallback != null)
                        {
                            failedCallback(nodeModel, FailedType.Lost);
                        }
                    }
                    else
                    {
                        // Duplicates are matched by NodeModel reference across all four
                        // collections. A node already waiting or loading gets no second task, and
                        // the new callbacks are dropped.
                        lock (this.locker)
                        {
                            ImageLoadTask task = this.LocalImageLoadTaskQueue.FirstOrDefault<ImageLoadTask>(p => ((p != null) && (p.NodeModel == nodeModel)));
                            if (task == null)
                            {
                                task = this.RemoteImageLoadTaskQueue.FirstOrDefault<ImageLoadTask>(p => ((p != null) && (p.NodeModel == nodeModel)));
                            }
                            if (task == null)
                            {
                                task = this.LocalImageTaskPool.FirstOrDefault<ImageLoadTask>(p => ((p != null) && (p.NodeModel == nodeModel)));
                            }
                            if (task == null)
                            {
                                task = this.RemoteImageTaskPool.FirstOrDefault<ImageLoadTask>(p => ((p != null) && (p.NodeModel == nodeModel)));
                            }
                            if (task != null)
                            {
                                return;
                            }
                        }
                        ImageLoadTask imageLoadTask = new ImageLoadTask();
                        imageLoadTask.NodeModel = nodeModel;
                        imageLoadTask.ImageProgress = imageProgress;
                        // Runs on whatever thread finished the load. The caller hears first; then,
                        // unless clearing, the task leaves its pool, and that Remove lets the pool
                        // handler start the next waiting task.
                        imageLoadTask.SucceedCallback = delegate (NodeModel node, BitmapImage bitmapImage, LoadType loadType) {
                            if (successCallback != null)
                            {
                                successCallback(node, bitmapImage);
                            }
                            if (!this.isClearing)
                            {
                                lock (this.locker)
                                {
                                    if (loadType == LoadType.Local)
                                    {
                                        if (this.LocalImageTaskPool.Contains(imageLoadTask))
                                        {
                                            this.LocalImageTaskPool.Remove(imageLoadTask);
                                        }
                                    }
                                    else if ((loadType == LoadType.Remote) && this.RemoteImageTaskPool.Contains(imageLoadTask))
                                    {
                                        this.RemoteImageTaskPool.Remove(imageLoadTask);
                                    }
                                }
                            }
                        };

                        // Remote failures reach the caller as Failed. A local failure is silent:
                        // the task is queued for download before it leaves the local pool, so the
                        // remote stage can start it if a slot is free and the local stage can
                        // start its next task.
                        imageLoadTask.FailedCallback = delegate (NodeModel node, LoadType loadType) {
                                if (loadType == LoadType.Remote)
                                {
                                    if (failedCallback != null)
                                    {
                                        failedCallback(node, FailedType.Failed);
                                    }
                                }
                                if (!this.isClearing)
                                {
                                    lock (this.locker)
                                    {
                                        if (loadType == LoadType.Local)
                                        {
                                            if (!this.RemoteImageLoadTaskQueue.Contains(imageLoadTask))
                                            {
                                                this.RemoteImageLoadTaskQueue.Add(imageLoadTask);
                                            }
                                            if (this.LocalImageTaskPool.Contains(imageLoadTask))
                                            {
                                                this.LocalImageTaskPool.Remove(imageLoadTask);
                                            }
                                        }
                                        else if ((loadType == LoadType.Remote) && this.RemoteImageTaskPool.Contains(imageLoadTask))
                                        {
                                            this.RemoteImageTaskPool.Remove(imageLoadTask);
                                        }
                                    }
                                }
                        };
                       

                        // Adding to the local queue is the trigger: the queue handler may at once
                        // move this or another waiting task into the pool and start it, on this
                        // thread.
                        lock (this.locker)
                        {
                            if (!this.LocalImageLoadTaskQueue.Contains(imageLoadTask))
                            {
                                this.LocalImageLoadTaskQueue.Add(imageLoadTask);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception while queuing is published as an error message and reported to the
                // caller as Failed.
                TrackedMessage message = new TrackedMessage("添加图片资源加载任务时出错！", MessageType.Error, exception);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                if (failedCallback != null)
                {
                    failedCallback(nodeModel, FailedType.Failed);
                }
            }
        }

        /// <summary>
        /// Starts one waiting local task per Add, and only while the local pool holds fewer than
        /// MaxConcurrentTasks entries; with the pool full, new tasks wait for a pool Remove.
        /// </summary>
        private void LocalImageLoadTaskQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isClearing && ((e.Action == NotifyCollectionChangedAction.Add) && (this.LocalImageTaskPool.Count < MaxConcurrentTasks)))
            {
                ImageLoadTask localImageLoadTask = this.GetLocalImageLoadTask();
                if (localImageLoadTask != null)
                {
                    localImageLoadTask.LoadFromLocalDisk();
                }
            }
        }

        /// <summary>
        /// Refills a freed local slot. Adds to the pool also raise this event but are ignored,
        /// since only a Remove frees a slot.
        /// </summary>
        private void LocalImageTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isClearing && ((e.Action == NotifyCollectionChangedAction.Remove) && (this.LocalImageTaskPool.Count < MaxConcurrentTasks)))
            {
                ImageLoadTask localImageLoadTask = this.GetLocalImageLoadTask();
                if (localImageLoadTask != null)
                {
                    localImageLoadTask.LoadFromLocalDisk();
                }
            }
        }

        /// <summary>
        /// Takes the newest waiting task, so the queue is served last in, first out: with A, B and
        /// C waiting and one slot free, C starts first. The task joins the pool before it leaves
        /// the queue, and the queue handler ignores that Remove. Returns null when the queue is
        /// empty.
        /// </summary>
        private ImageLoadTask GetLocalImageLoadTask()
        {
            lock (this.locker)
            {
                ImageLoadTask task = this.LocalImageLoadTaskQueue.LastOrDefault<ImageLoadTask>();
                if (task != null)
                {
                    if (!this.LocalImageTaskPool.Contains(task))
                    {
                        this.LocalImageTaskPool.Add(task);
                    }
                    if (this.LocalImageLoadTaskQueue.Contains(task))
                    {
                        this.LocalImageLoadTaskQueue.Remove(task);
                    }
                }
                return task;
            }
        }

        /// <summary>
        /// Same rule for downloads: each Add starts one waiting remote task if fewer than
        /// MaxConcurrentTasks are running.
        /// </summary>
        private void RemoteImageLoadTaskQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isClearing && ((e.Action == NotifyCollectionChangedAction.Add) && (this.RemoteImageTaskPool.Count < MaxConcurrentTasks)))
            {
                ImageLoadTask remoteImageLoadTask = this.GetRemoteImageLoadTask();
                if (remoteImageLoadTask != null)
                {
                    remoteImageLoadTask.LoadFromRemoteServer();
                }
            }
        }

        /// <summary>
        /// Refills a freed download slot when a remote task leaves the pool.
        /// </summary>
        private void RemoteImageTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isClearing && ((e.Action == NotifyCollectionChangedAction.Remove) && (this.RemoteImageTaskPool.Count < MaxConcurrentTasks)))
            {
                ImageLoadTask remoteImageLoadTask = this.GetRemoteImageLoadTask();
                if (remoteImageLoadTask != null)
                {
                    remoteImageLoadTask.LoadFromRemoteServer();
                }
            }
        }

        /// <summary>
        /// Remote counterpart of GetLocalImageLoadTask, also newest first; the Any check makes the
        /// empty case explicit.
        /// </summary>
        private ImageLoadTask GetRemoteImageLoadTask()
        {
            lock (this.locker)
            {
                ImageLoadTask task = null;
                if (this.RemoteImageLoadTaskQueue.Any<ImageLoadTask>())
                {
                    task = this.RemoteImageLoadTaskQueue.LastOrDefault<ImageLoadTask>();
                }
                if (task != null)
                {
                    if (!this.RemoteImageTaskPool.Contains(task))
                    {
                        this.RemoteImageTaskPool.Add(task);
                    }
                    if (this.RemoteImageLoadTaskQueue.Contains(task))
                    {
                        this.RemoteImageLoadTaskQueue.Remove(task);
                    }
                }
                return task;
            }
        }
    }

    /// <summary>
    /// Receives download progress values as the download helper reports them.
    /// </summary>
    public delegate void ImageProgress(double progress);
    /// <summary>
    /// Internal failure report; LoadType tells the loader whether to fall back to a download or to
    /// report Failed.
    /// </summary>
    public delegate void ImageloadFailedCallback(NodeModel nodeModel, LoadType loadType);
    /// <summary>
    /// Stage that produced a callback, which picks the pool to free.
    /// </summary>
    public enum LoadType
    {
        Local,
        Remote
    }

    /// <summary>
    /// One node's load through both stages. The loader sets NodeModel and the callbacks, then calls
    /// LoadFromLocalDisk and, after a local failure, LoadFromRemoteServer on the same instance;
    /// each run replaces the cancellation source.
    /// </summary>
    public class ImageLoadTask
    {
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Filled in by the download helper through a ref argument, so Cancel can abort a request
        /// in flight.
        /// </summary>
        private HttpWebRequest httpWebRequest;

        /// <summary>
        /// Cancelling the token only stops a Task.Run delegate that has not begun, since the bodies
        /// never check it. Aborting the request and nulling the callbacks is what quiets running
        /// work, because every callback use checks for null first.
        /// </summary>
        public void Cancel()
        {
            if (this.cancelTokenSource != null)
            {
                this.cancelTokenSource.Cancel();
            }
            if (this.httpWebRequest != null)
            {
                this.httpWebRequest.Abort();
            }
            this.SucceedCallback = null;
            this.FailedCallback = null;
            this.ImageProgress = null;
        }

        /// <summary>
        /// Decodes downloaded bytes; returns null instead of throwing when the data is not a
        /// readable image.
        /// </summary>
        public BitmapImage ByteArrayToBitmapImage(byte[] byteArray)
        {
            BitmapImage image = null;
            try
            {
                image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(byteArray);
                image.EndInit();
            }
            catch
            {
                image = null;
            }
            return image;
        }

        /// <summary>
        /// Reads the whole file into memory first, so the decoded image keeps no file handle open.
        /// It freezes the image so other threads can use it. Read errors propagate to
        /// LoadImageFromLocal.
        /// </summary>
        public BitmapImage GetImageFromPath(string imagePath)
        {
            BinaryReader reader = new BinaryReader(File.OpenRead(imagePath));
            byte[] buffer = reader.ReadBytes((int) new FileInfo(imagePath).Length);
            reader.Close();
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(buffer);
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Runs on a thread-pool task. Uses the node's own resource path, or the SourceImageID file
        /// when that path has no file. A null result or an exception reports a Local failure, which
        /// the loader turns into a download.
        /// </summary>
        public void LoadFromLocalDisk()
        {
            this.cancelTokenSource = new CancellationTokenSource();
            CancellationToken ct = this.cancelTokenSource.Token;
            Task.Run(delegate {
                try
                {
                    bool fromSourceImage = false;
                    string nodeResFile = Util.CreateImageResPath(this.NodeModel.Identifier);
                    if (!File.Exists(nodeResFile) && !string.IsNullOrEmpty(this.NodeModel.SourceImageID))
                    {
                        nodeResFile = Util.GetImageNodeResFile(this.NodeModel.SourceImageID);
                        fromSourceImage = true;
                    }
                    BitmapImage bitmapImage = null;
                    if (!string.IsNullOrEmpty(nodeResFile))
                    {
                        bitmapImage = this.LoadImageFromLocal(nodeResFile);
                    }
                    if (bitmapImage != null)
                    {
                        this.SucceedCallback?.Invoke(this.NodeModel, bitmapImage, LoadType.Local);
                        // Only an image taken from the source file is saved again as a PNG under
                        // this node's own Identifier, after the caller has been told.
                        if (fromSourceImage)
                        {
                            this.SaveImage(bitmapImage);
                        }
                    }
                    else if (this.FailedCallback != null)
                    {
                        this.FailedCallback(this.NodeModel, LoadType.Local);
                    }
                }
                catch (Exception exception)
                {
                    if (this.FailedCallback != null)
                    {
                        this.FailedCallback(this.NodeModel, LoadType.Local);
                    }
                    TrackedMessage message = new TrackedMessage("加载本地图片时出错！", MessageType.Error, exception);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }, ct);
        }

        /// <summary>
        /// Runs the download on a thread-pool task; an empty ContentImageUrl or any exception
        /// reports a Remote failure, which reaches the caller as Failed.
        /// </summary>
        public void LoadFromRemoteServer()
        {
            this.cancelTokenSource = new CancellationTokenSource();
            CancellationToken ct = this.cancelTokenSource.Token;
            Task.Run(delegate {
                try
                {
                    string contentImageUrl = this.NodeModel.ContentImageUrl;
                    if (!string.IsNullOrEmpty(contentImageUrl))
                    {
                        this.LoadImageFromRemoteServer(contentImageUrl);
                    }
                    else if (this.FailedCallback != null)
                    {
                        this.FailedCallback(this.NodeModel, LoadType.Remote);
                    }
                }
                catch (Exception exception)
                {
                    if (this.FailedCallback != null)
                    {
                        this.FailedCallback(this.NodeModel, LoadType.Remote);
                    }
                    TrackedMessage message = new TrackedMessage("加载远程图片时出错！", MessageType.Error, exception);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }, ct);
        }

        /// <summary>
        /// Returns null for an empty path and for any read or decode error, so the caller treats
        /// both as a miss.
        /// </summary>
        private BitmapImage LoadImageFromLocal(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }
            try
            {
                return this.GetImageFromPath(imagePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void LoadImageFromRemoteServer(string imageUrl)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                if (this.FailedCallback != null)
                {
                    this.FailedCallback(this.NodeModel, LoadType.Remote);
                }
            }
            else
            {
                try
                {
                    string identifier = this.NodeModel.Identifier;
                    string localImagePath = Util.CreateImageResPath(identifier);
                    // The helper reports through this callback, and only a state of "200" counts
                    // as success. Each such call forwards progress, and once progress reaches 100
                    // the buffer is decoded.
                    new ServerHelp().DownloadImage(imageUrl, ref this.httpWebRequest, delegate (double progress, byte[] buffer, string state) {
                        if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                        {
                            ImageProgress?.Invoke(progress);
                            if (progress >= 100.0)
                            {
                                BitmapImage bitmapImage = null;
                                if ((buffer != null) && (buffer.Length != 0))
                                {
                                    bitmapImage = this.ByteArrayToBitmapImage(buffer);
                                    // Frozen when possible so the image can be handed to callbacks
                                    // and used on other threads.
                                    if ((bitmapImage != null) && bitmapImage.CanFreeze)
                                    {
                                        bitmapImage.Freeze();
                                    }
                                }
                                if (bitmapImage != null)
                                {
                                    // The raw downloaded bytes, not a re-encoded image, are
                                    // written to the node's resource path, replacing any file
                                    // there, so the next local load for this node finds them.
                                    File.WriteAllBytes(localImagePath, buffer);
                                    // NodeImageUploaded is true only when the URL's file name
                                    // without extension equals the Identifier. For example, a URL
                                    // ending in abc.png for node abc sets it true, while one
                                    // ending in other.png sets it false.
                                    string urlFileName = Path.GetFileNameWithoutExtension(imageUrl);
                                    if (urlFileName.Equals(identifier))
                                    {
                                        this.NodeModel.NodeImageUploaded = true;
                                    }
                                    else
                                    {
                                        this.NodeModel.NodeImageUploaded = false;
                                    }
                                    // The caller is told before the NodeImageDownloaded event is
                                    // published with the node.
                                    this.SucceedCallback?.Invoke(this.NodeModel, bitmapImage, LoadType.Remote);
                                    CompositePresentationEvent<NodeModel> nodeImageDownloaded = EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MindNetCommon.NodeImageDownloaded>();
                                    nodeImageDownloaded.Publish(this.NodeModel);
                                }
                                else if (this.FailedCallback != null)
                                {
                                    this.FailedCallback(this.NodeModel, LoadType.Remote);
                                }
                            }
                        }
                        else if (this.FailedCallback != null)
                        {
                            // A state other than 200, or no state at all, reports a failure on
                            // each such call.
                            this.FailedCallback(this.NodeModel, LoadType.Remote);
                        }
                    });
                }
                catch (Exception exception)
                {
                    if (this.FailedCallback != null)
                    {
                        this.FailedCallback(this.NodeModel, LoadType.Remote);
                    }
                    // Errors thrown while starting the download become a Remote failure and are
                    // also published as a message.
                    TrackedMessage message = new TrackedMessage("从服务器加载图片节点图片数据时出错！", MessageType.Error, exception, false);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
            }
        }

        /// <summary>
        /// Writes a PNG copy named after this node's Identifier into a fixed Images folder under
        /// the roaming application-data folder, creating the folder first. Failures are published,
        /// not thrown.
        /// </summary>
        public void SaveImage(BitmapSource bitmapSource)
        {
            try
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MindNetAPP\MindNet\1.0.0.0\Images";
                string filePath = folderPath + @"\" + this.NodeModel.Identifier + ".png";
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // The encoder works on a copy taken with CloneCurrentValue rather than on the
                // image passed in.
                BitmapSource clonedBitmapSource = bitmapSource.CloneCurrentValue();
                this.SaveBitmapImageIntoFile(clonedBitmapSource, filePath);
            }
            catch (Exception exception)
            {
                TrackedMessage message = new TrackedMessage("保存图片出错！", MessageType.Error, exception);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file of the same name; save errors are published
        /// rather than thrown.
        /// </summary>
        private void SaveBitmapImageIntoFile(BitmapSource bitmapImage, string filePath)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
            catch (Exception exception)
            {
                TrackedMessage message = new TrackedMessage("存储图片至本地磁盘时出错！", MessageType.Error, exception);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// Compared by reference when the loader looks for duplicate requests.
        /// </summary>
        public NodeModel NodeModel { get; set; }

        /// <summary>
        /// Optional; a null value skips progress reporting.
        /// </summary>
        public ImageProgress ImageProgress { get; set; }

        public ImageLoadSucceedCallback SucceedCallback { get; set; }

        public ImageloadFailedCallback FailedCallback { get; set; }
    }
}
