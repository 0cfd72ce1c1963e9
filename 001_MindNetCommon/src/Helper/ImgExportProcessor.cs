/*
 * Runs image exports for every image node under a map as ImgExportTask jobs, at most three at a
 * time, then calls a finished callback once all of them have ended. Tasks wait in a queue
 * collection and move to a pool collection while they run. The CollectionChanged handlers of the
 * two collections drive scheduling: a task starts when one is queued, or when a running one leaves
 * the pool. Each task's success or failure callback removes it from the pool and counts down
 * toward the finished callback. CancelAllTasks sets isClearing so these handlers and callbacks
 * ignore the changes it makes.
 */
using Business.BusinessModel;
using Infrastucture;
using Infrastucture.EventNames;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MindNetCommon.Helper
{
    public delegate void ImageExportSucceedCallback(NodeModel node);
    public delegate void ImageExportFailedCallback(NodeModel node);

    public class ImgExportProcessor
    {
        public delegate void ImgExportFinished();

        /// <summary>
        /// Upper bound on tasks in the pool at once; both handlers check it before starting another
        /// task.
        /// </summary>
        private const int MaxConcurrentTasks = 3;

        /// <summary>
        /// While true, the collection handlers and task callbacks return at once. CancelAllTasks
        /// sets it while clearing, so that clearing and cancelling neither start new tasks nor
        /// count down a finished export.
        /// </summary>
        private bool isClearing = false;

        private static ImgExportProcessor instance;

        /// <summary>
        /// Guards both collections and the per-export countdown. Monitor locks are re-entrant on
        /// the same thread. This matters because removing from the pool inside a callback's lock
        /// raises ImgExportTaskPool_CollectionChanged, which takes this lock again in
        /// GetImgExportTask.
        /// </summary>
        private readonly object locker = new object();

        private readonly ObservableCollection<ImgExportTask> ImgExportTaskQueue = new ObservableCollection<ImgExportTask>();
        private readonly ObservableCollection<ImgExportTask> ImgExportTaskPool = new ObservableCollection<ImgExportTask>();
        
        private ImgExportProcessor()
        {
            ImgExportTaskQueue.CollectionChanged += ImgExportTaskQueue_CollectionChanged;
            ImgExportTaskPool.CollectionChanged += ImgExportTaskPool_CollectionChanged;
        }

        private void ImgExportTaskPool_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
            {
                return;
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                // A freed slot pulls the next queued task. For example, with three running and two
                // queued, one finishing drops the pool to two and starts one of the queued tasks.
                if (ImgExportTaskPool.Count < MaxConcurrentTasks)
                {
                    var task = GetImgExportTask();
                    task?.ExportImage2TargetPath();
                }
            }
        }
        
        private void ImgExportTaskQueue_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (isClearing)
            {
                return;
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // A new task starts at once only if fewer than three are running; otherwise it
                // stays queued until a pool removal frees a slot.
                if (ImgExportTaskPool.Count < MaxConcurrentTasks)
                {
                    var task = GetImgExportTask();
                    task?.ExportImage2TargetPath();
                }
            }
        }

        private ImgExportTask GetImgExportTask()
        { 
            lock (locker)
            {
                ImgExportTask task = null;
                if (ImgExportTaskQueue.Any())
                {
                    // Takes the most recently queued task, so queued tasks start in reverse order
                    // of adding. Adding to the pool and removing from the queue start nothing
                    // themselves, because the pool handler reacts only to Remove and the queue
                    // handler only to Add.
                    task = ImgExportTaskQueue.LastOrDefault();
                }
                if(task != null)
                {
                    if (!ImgExportTaskPool.Contains(task))
                    {
                        ImgExportTaskPool.Add(task);
                    }
                    if (ImgExportTaskQueue.Contains(task))
                    {
                        ImgExportTaskQueue.Remove(task);
                    }

                }
                return task;
            }
        }

        /// <summary>
        /// Creates the single processor on the first call and returns the same one afterwards. The
        /// constructor is private, so this is the only way to get an instance.
        /// </summary>
        public static ImgExportProcessor GetInstance()
        {
            if(instance == null)
            {
                instance = new ImgExportProcessor();
            }
            return instance;
        }

        /// <summary>
        /// 从Model中导出图片，并更新NodeModel的ContentImage
        /// </summary>
        /// <param name="mapModel"></param>
        /// <param name="rootPath"></param>
        /// <param name="imgExportFinished"></param>
        public void ExportImgForMapModel(MapModel mapModel, string rootPath, ImgExportFinished imgExportFinished)
        {
            try
            {
                if (mapModel == null)
                {
                    return;
                }
                // Any earlier export is cancelled first, so the queue holds tasks from only this
                // export.
                this.CancelAllTasks();
                List<MapModel> mapModels = mapModel.GetAllMapModel();
                var taskList = new List<ImgExportTask>();
                foreach (MapModel map in mapModels)
                {
                    if(map.RootNodeModel != null)
                    {
                        // Each image node becomes one task whose output file is named after the
                        // node's Identifier inside rootPath.
                        var nodeList = new ObservableCollection<NodeModel>(map.RootNodeModel.GetAllNodes().Where(s => s.NodeType == Business.Enum.MMNodeType.Image));
                        foreach (var node in nodeList)
                        {
                            string imagePath = System.IO.Path.Combine(rootPath, node.Identifier);
                            ImgExportTask task = new ImgExportTask();
                            task.ImagePath = imagePath;
                            task.NodeModel = node;
                            taskList.Add(task);
                        }
                    }
                }
                if (taskList.Any())
                {
                    // The countdown is captured by both callbacks of every task in this export, so
                    // all of them share it. When it reaches zero after the last success or
                    // failure, imgExportFinished runs once.
                    int imgExportTaskCount = taskList.Count;
                    foreach (var task in taskList)
                    {
                        task.SucceedCallback = (node) =>
                        {
                            if (isClearing)
                            {
                                return;
                            }
                            lock (locker)
                            {
                                imgExportTaskCount--;
                                if (ImgExportTaskPool.Contains(task))
                                {
                                    ImgExportTaskPool.Remove(task);
                                }

                                if (imgExportTaskCount == 0)
                                {
                                    imgExportFinished?.Invoke();
                                }
                            }
                        };
                        task.FailedCallback = (node) =>
                        {
                            if (isClearing)
                            {
                                return;
                            }
                            lock (locker)
                            {
                                imgExportTaskCount--;
                                if (ImgExportTaskPool.Contains(task))
                                {
                                    ImgExportTaskPool.Remove(task);
                                }

                                if (imgExportTaskCount == 0)
                                {
                                    imgExportFinished?.Invoke();
                                }
                            }
                        };
                        lock (locker)
                        {
                            // Adding to the queue raises the queue handler, which may start this
                            // task immediately, so early tasks can begin before later ones are
                            // queued.
                            ImgExportTaskQueue.Add(task);
                        }
                    }
                }
                else
                {
                    // With no image nodes, the finished callback runs at once so the caller is not
                    // left waiting.
                    imgExportFinished?.Invoke();
                }

            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("文件导出-导出节点图片时出错", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                // The finished callback also runs here, so a failure during setup still ends the
                // caller's wait.
                imgExportFinished?.Invoke();
            }
        }

        public void CancelAllTasks()
        {
            // The flag stays set for the whole clear. It is reset on both the normal and the error
            // path, so later exports are scheduled again.
            isClearing = true;
            try
            {
                lock (locker)
                {
                    // Queued tasks are dropped without any callback; running ones are asked to
                    // cancel through their token and give up their pool slots, since a cancelled
                    // task may never call back.
                    ImgExportTaskQueue.Clear();
                    foreach(var task in ImgExportTaskPool)
                    {
                        task.Cancel();
                    }
                    ImgExportTaskPool.Clear();

                }
                isClearing = false;
            }
            catch (Exception ex)
            {
                isClearing = false;
                TrackedMessage message = new TrackedMessage("取消图片导出任务时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }
    }
}
