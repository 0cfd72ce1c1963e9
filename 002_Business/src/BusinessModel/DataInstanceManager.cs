/*
 * Queues data changes made by the UI, groups them into transactions, and hands each finished batch
 * to ORMDataManager for the local store and then for cloud sync. Callers wrap edits in
 * DataTransactionChangeAction, whose action calls the UpdateDataSource or DeleteDataSource
 * overloads; each overload wraps its models in a DataInfo and appends it to
 * currentChangedDataInfos. The queued diffs are copied and passed to UserEdit2Backup when the
 * outermost action returns with no BeginTransaction open, or when EndTransaction closes one. After
 * a successful local write, LocalChanged uploads the diffs not marked FromCloud if the user is
 * online. The singleton also holds the workspace list that InitDataFromDataBase loads and sorts.
 */
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Sync;
using Infrastucture;
using Infrastucture.EventNames;

namespace Business.BusinessModel
{
    /// <summary>
    ///     数据共享管理端
    /// </summary>
    public class DataInstanceManager
    {
        /// <summary>
        ///     进行一次任务，结束后的回调
        /// </summary>
        /// <param name="success">任务执行成功，返回true，失败返回false</param>
        public delegate void CallBack(bool success);

        /// <summary>
        ///     获取工作空间后的闭包
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public delegate void Completion(List<WorkSpaceModel> workSpaceModels);

        /// <summary>
        ///     获取工作空间后的闭包
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public delegate void GetDataCallBack(List<WorkSpaceModel> workSpaceModels);

        /// <summary>
        ///     单例
        /// </summary>
        private static DataInstanceManager dataInstance;

        /// <summary>
        ///     正在进行中的更新计数器
        /// </summary>
        private int DataChangeCount;

        /// <summary>
        ///     正在进行的批处理是否开始的标示
        /// </summary>
        private bool TransectionBegin;

        /// <summary>
        ///     通过这个列表检测当前的子线程一定任务是否准备返回主线程提交
        /// </summary>
        private List<DataInfo> currentChangedDataInfos;

        /// <summary>
        ///     创客空间列表数据
        /// </summary>
        public List<WorkSpaceModel> WorkSpaceModels;

        /// <summary>
        ///     UI数据管理使用的单例
        /// </summary>
        /// <returns>数据管理器实例</returns>
        public static DataInstanceManager GetInstance()
        {
            // The instance is created on the first call, and every later call returns that same
            // instance, so the pending diff list and the counters are shared by all callers.
            if (dataInstance == null)
            {
                dataInstance = new DataInstanceManager();
            }
            return dataInstance;
        }

        /// <summary>
        ///     数据管理器初始化
        ///     设置所有的计数器和标志位为类型初始状态
        ///     初始化数据列表
        /// </summary>
        private DataInstanceManager()
        {
            // A fresh manager has no nested actions, no open transaction and no pending diffs.
            this.DataChangeCount = 0;
            this.TransectionBegin = false;
            this.currentChangedDataInfos = new List<DataInfo>();
            this.WorkSpaceModels = new List<WorkSpaceModel>();
        }

        /// <summary>
        ///     从数据库获取数据并初始化
        /// </summary>
        public void InitDataFromDataBase(GetDataCallBack getSpaces)
        {
            //清空数据源
            ORMDataManager.GetInstance().ClearDataCatch();
            ORMDataManager.GetInstance().UserAccount = User.Instance.Email;
            ORMDataManager.GetInstance().LoadLocalData(new Completion(resultSpaces =>
            {
                // A null or empty result leaves WorkSpaceModels as a new empty list, so getSpaces
                // never receives null; any other result is first sorted by the configured sort
                // type.
                if (resultSpaces != null && resultSpaces.Any())
                {
                    this.WorkSpaceModels = ReorderWorkspaceList(resultSpaces);
                }
                else
                {
                    this.WorkSpaceModels = new List<WorkSpaceModel>();
                }
                //进行一次数据管理器通知
                getSpaces?.Invoke(this.WorkSpaceModels);
            }), false);
        }

        /// <summary>
        /// The sort is picked from ConfigHelper.GetFileSortType: CreateTime and ModifyTime get
        /// their own orders, and every other value falls back to sorting by name.
        /// </summary>
        private List<WorkSpaceModel> ReorderWorkspaceList(List<WorkSpaceModel> workSpaceModels)
        {
            var type = ConfigHelper.GetFileSortType();
            if (type == FileSortType.CreateTime)
            {
                workSpaceModels = ReorderWorkspacesByCreateTime(workSpaceModels);
            }
            else if (type == FileSortType.ModifyTime)
            {
                workSpaceModels = ReorderWorkspaceListByModifyTime(workSpaceModels);
            }
            else
            {
                workSpaceModels = ReorderWorkspacesByName(workSpaceModels);
            }
            return workSpaceModels;
        }

        /// <summary>
        /// Sorts newest modification first, breaks ties by newest creation, then by name ascending.
        /// Example: A (modify 5, create 1), B (modify 5, create 2) and C (modify 3) come out B, A,
        /// C.
        /// </summary>
        public static List<WorkSpaceModel> ReorderWorkspaceListByModifyTime(List<WorkSpaceModel> workSpaceModels)
        {
            workSpaceModels = workSpaceModels.OrderByDescending(i => i.ModifyTime).ThenByDescending(i => i.CreateTime)
                .ThenBy(i => i.name).ToList();
            return workSpaceModels;
        }

        /// <summary>
        /// Sorts newest creation first, breaks ties by newest modification, then by name ascending;
        /// a new list is returned and the argument's own order is untouched.
        /// </summary>
        public static List<WorkSpaceModel> ReorderWorkspacesByCreateTime(List<WorkSpaceModel> workSpaceModels)
        {
            workSpaceModels = workSpaceModels.OrderByDescending(i => i.CreateTime).ThenByDescending(i => i.ModifyTime)
                .ThenBy(i => i.name).ToList();
            return workSpaceModels;
        }

        /// <summary>
        /// Names ascend with the default string comparison, and workspaces with equal names put the
        /// most recently modified first, then the most recently created.
        /// </summary>
        public static List<WorkSpaceModel> ReorderWorkspacesByName(List<WorkSpaceModel> workSpaceModels)
        {
            workSpaceModels = workSpaceModels.OrderBy(i => i.name).ThenByDescending(i => i.ModifyTime)
                .ThenByDescending(i => i.CreateTime).ToList();
            return workSpaceModels;
        }

        /// <summary>
        ///     进行一次数据操作，此操作为数据原子操作
        /// </summary>
        /// <param name="action">原子处理方法</param>
        /// <param name="taskResult">操作结束后回调</param>
        public static void DataTransactionChangeAction(Action action, CallBack taskResult = null)
        {
            var manager = GetInstance();
            // DataChangeCount counts nested calls. Example: an outer call raises it to 1 and an
            // inner call inside its action raises it to 2. The inner call drops it back to 1 and
            // does not flush. Only the outer call, back at 0, sends the diffs queued by both.
            manager.DataChangeCount++;
            // The queue length before the action marks where this call's own diffs begin, so the
            // catch block can remove just those.
            var queuedBefore = manager.currentChangedDataInfos.Count;
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                // On an exception the counter is restored and taskResult reports false. The diffs
                // this call queued are dropped, so nothing of it reaches the store, while the diffs
                // queued before it stay.
                manager.DataChangeCount--;
                manager.currentChangedDataInfos.RemoveRange(queuedBefore, manager.currentChangedDataInfos.Count - queuedBefore);
                Logger.LogException("数据操作出错", e);
                taskResult?.Invoke(false);
                return;
            }
            manager.DataChangeCount--;

            //事务数量为0并且没有开始的批处理的时候将当前的差异提交到主线程进行UI刷新和存储
            if (manager.DataChangeCount == 0 && !manager.TransectionBegin && manager.currentChangedDataInfos != null &&
                manager.currentChangedDataInfos.Any())
            {
                // The diffs are copied before the shared list is cleared below, so the batch
                // passed to UserEdit2Backup keeps its contents even if the storage work runs after
                // this method has returned.
                var tempList = new List<DataInfo>();
                tempList.AddRange(manager.currentChangedDataInfos);

                // taskResult is handed on and is invoked later with the storage result, not here.
                manager.UserEdit2Backup(tempList, taskResult); //如果不在事务中，在操作结束后结束一次事务

                manager.currentChangedDataInfos.Clear();
            }
            else
            {
                // When nothing is flushed, because the call is still nested, a transaction begun
                // with BeginTransaction holds the diffs until EndTransaction, or nothing changed,
                // the callback still reports success.
                taskResult?.Invoke(true);
            }
        }

        /// <summary>
        ///     开始一次事务
        /// </summary>
        public static void BeginTransaction()
        {
            // While this flag is set, DataTransactionChangeAction calls keep their diffs queued
            // instead of flushing them, so several actions reach storage as one batch. The flag is
            // a single boolean, so a second BeginTransaction before EndTransaction adds no
            // nesting.
            var manager = GetInstance();
            manager.TransectionBegin = true;
        }

        /// <summary>
        ///     结束一次事务
        /// </summary>
        /// <param name="taskResult"></param>
        public static void EndTransaction(CallBack taskResult = null)
        {
            var manager = GetInstance();
            // The diffs held since BeginTransaction are flushed here. Inside a running
            // DataTransactionChangeAction they are left to that call, which flushes them when it ends.
            manager.TransectionBegin = false;

            //事务数量为0并且当前没有准备提交UI更新的时候将当前的差异提交到主线程进行UI刷新和存储
            if (manager.DataChangeCount == 0 && manager.currentChangedDataInfos != null &&
                manager.currentChangedDataInfos.Any())
            {
                // Uses the same copy-then-clear hand-off as DataTransactionChangeAction.
                var tempList = new List<DataInfo>();
                tempList.AddRange(manager.currentChangedDataInfos);

                manager.UserEdit2Backup(tempList, taskResult); //如果不在事务中，在操作结束后结束一次事务

                manager.currentChangedDataInfos.Clear();
            }
            else
            {
                // This branch also covers an EndTransaction called inside a running
                // DataTransactionChangeAction: true is reported here before that batch is stored.
                taskResult?.Invoke(true);
            }
        }

        /// <summary>
        ///     更新当前数据源
        /// </summary>
        /// <param name="dataInfo">数据差异</param>
        public void UpdateDataSource(DataInfo dataInfo)
        {
            // Diffs are only queued here. In this class only DataTransactionChangeAction and
            // EndTransaction flush the queue, so a call made outside both stays pending until a
            // later flush.
            if (currentChangedDataInfos == null)
            {
                currentChangedDataInfos = new List<DataInfo>();
            }

            this.currentChangedDataInfos.Add(dataInfo);
        }

        #region 数据修改功能列表，所有的数据操作都要使用此处提供的接口进行操作确保后续同步功能正常生效

        /// <summary>
        ///    更新单个节点到数据库
        /// </summary>
        /// <param name="nodeModel"></param>
        public void UpdateDataSource(NodeModel nodeModel)
        {
            // Each single-item overload wraps its model in a one-element list and goes through the
            // list overload, so every path ends in one DataInfo queued by
            // UpdateDataSource(DataInfo).
            var nodeModels = new List<NodeModel>(); //节点
            nodeModels.Add(nodeModel);
            this.UpdateDataSource(nodeModels);
        }

        /// <summary>
        ///    更新单个节点列表到数据库
        /// </summary>
        /// <param name="nodeModels"></param>
        public void UpdateDataSource(List<NodeModel> nodeModels)
        {
            // A null or empty list queues nothing; otherwise all the models go into one
            // InsertOrReplace DataInfo.
            if (nodeModels != null && nodeModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.InsertOrReplace;
                dataInfo.NodeModels.AddRange(nodeModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///     更新单个文件夹到数据库
        /// </summary>
        /// <param name="mapModel"></param>
        public void UpdateDataSource(MapModel mapModel)
        {
            var mapModels = new List<MapModel>(); //节点
            mapModels.Add(mapModel);
            this.UpdateDataSource(mapModels);
        }

        /// <summary>
        ///     更新文件夹列表到数据库
        /// </summary>
        /// <param name="mapModels"></param>
        public void UpdateDataSource(List<MapModel> mapModels)
        {
            if (mapModels != null && mapModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.InsertOrReplace;
                dataInfo.MapModels.AddRange(mapModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///     更新单个创客空间到数据库
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public void UpdateDataSource(WorkSpaceModel workSpaceModel)
        {
            var workSpaceModels = new List<WorkSpaceModel>(); //节点
            workSpaceModels.Add(workSpaceModel);
            this.UpdateDataSource(workSpaceModels);
        }

        /// <summary>
        ///     更新创客空间到数据库
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public void UpdateDataSource(List<WorkSpaceModel> workSpaceModels)
        {
            if (workSpaceModels != null && workSpaceModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.InsertOrReplace;
                dataInfo.WorkSpaceModels.AddRange(workSpaceModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///    删除单个节点从数据库
        /// </summary>
        /// <param name="nodeModel"></param>
        public void DeleteDataSource(NodeModel nodeModel)
        {
            var nodeModels = new List<NodeModel>(); //节点
            nodeModels.Add(nodeModel);
            this.DeleteDataSource(nodeModels);
        }

        /// <summary>
        ///    删除节点列表从数据库
        /// </summary>
        /// <param name="nodeModels"></param>
        public void DeleteDataSource(List<NodeModel> nodeModels)
        {
            // Deletes go into the same pending queue as updates, marked DataInfoType.Delete, so
            // their position relative to queued updates follows the order of these calls.
            if (nodeModels != null && nodeModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.Delete;
                dataInfo.NodeModels.AddRange(nodeModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///    删除单个文件夹从数据库
        /// </summary>
        /// <param name="mapModel"></param>
        public void DeleteDataSource(MapModel mapModel)
        {
            var mapModels = new List<MapModel>(); //节点
            mapModels.Add(mapModel);
            this.DeleteDataSource(mapModels);
        }

        /// <summary>
        ///    删除文件夹数组在数据库中
        /// </summary>
        /// <param name="spaceID">要移除的空间ID</param>
        public void DeleteMapBySpaceID(string spaceID)
        {
            // A null or empty space ID queues nothing; otherwise the ID is marked for cascade
            // deletion of that space's maps.
            if (!string.IsNullOrEmpty(spaceID))
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.Delete;
                dataInfo.DeleteMapBySpaceIDs.Add(spaceID);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///    通过文件夹ID删除数据库中的节点数据
        /// </summary>
        /// <param name="mapID">要移除数据节点到地图id</param>
        public void DeleteNodeByMapID(string mapID)
        {
            // A null or empty map ID queues nothing, in the same way as DeleteMapBySpaceID.
            if (!string.IsNullOrEmpty(mapID))
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.Delete;
                dataInfo.DeleteNodeByMapIDs.Add(mapID);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///    删除节点列表从数据库
        /// </summary>
        /// <param name="mapModels"></param>
        public void DeleteDataSource(List<MapModel> mapModels)
        {
            if (mapModels != null && mapModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.Delete;
                dataInfo.MapModels.AddRange(mapModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        /// <summary>
        ///    删除单个节点从数据库
        /// </summary>
        /// <param name="workSpaceModel"></param>
        public void DeleteDataSource(WorkSpaceModel workSpaceModel)
        {
            var workSpaceModels = new List<WorkSpaceModel>(); //节点
            workSpaceModels.Add(workSpaceModel);
            this.DeleteDataSource(workSpaceModels);
        }

        /// <summary>
        ///    删除创客空间数组从数据库
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public void DeleteDataSource(List<WorkSpaceModel> workSpaceModels)
        {
            if (workSpaceModels != null && workSpaceModels.Any())
            {
                var dataInfo = new DataInfo();
                dataInfo.DataType = DataInfoType.Delete;
                dataInfo.WorkSpaceModels.AddRange(workSpaceModels);
                this.UpdateDataSource(dataInfo);
            }
        }

        #endregion

        /// <summary>
        ///     添加需要同步的起点
        /// </summary>
        /// <param name="dataInfos">用户更改的数据</param>
        /// <param name="commitCallBack">数据操作完成后的回调</param>
        public void UserEdit2Backup(List<DataInfo> dataInfos, CallBack commitCallBack = null)
        {
            // On the main thread, LocalChange is started from inside ORMDataManager.RunTask, whose
            // own completion is ignored; off the main thread it is called directly. Both paths
            // then run LocalChanged and then commitCallBack with LocalChange's result.
            if (Common.Utils.IsMainThread())
            {
                ORMDataManager.GetInstance().RunTask(success => { }, () =>
                {
                    ORMDataManager.GetInstance().LocalChange(dataInfos, finished =>
                    {
                        LocalChanged(dataInfos, finished);
                        commitCallBack?.Invoke(finished);
                    });
                });
            }
            else
            {
                ORMDataManager.GetInstance().LocalChange(dataInfos, finished =>
                {
                    LocalChanged(dataInfos, finished);
                    commitCallBack?.Invoke(finished);
                });
            }
        }

        /// <summary>
        ///     写入本地成功且用户在线时，用户的更改排在写入之后同步到云端；云端来的数据不再上传
        /// </summary>
        private void LocalChanged(List<DataInfo> dataInfos, bool success)
        {
            // Example: of three diffs with one marked FromCloud, the other two are uploaded; if
            // all three are FromCloud, or if the local write failed, nothing is sent.
            var edits = dataInfos.Where(p => !p.FromCloud).ToList();
            if (success && User.Instance.isOnline && edits.Any())
            {
                // The upload goes through RunTask with no completion callback, so its result never
                // reaches the caller of UserEdit2Backup.
                ORMDataManager.GetInstance().RunTask(null, () => SyncData2Backup(edits));
            }
        }

        /// <summary>
        ///     本地存储之后同步
        /// </summary>
        /// <param name="dataInfos">新存储的数据</param>
        /// <param name="commitCallBack">数据同步完成后回调</param>
        public void SyncData2Backup(List<DataInfo> dataInfos, CallBack commitCallBack = null)
        {
            // commitCallBack receives CloudChange's finished flag; when commitCallBack is null,
            // the result is dropped.
            ORMDataManager.GetInstance().CloudChange(dataInfos, finished =>
            {
                commitCallBack?.Invoke(finished);
            });
        }
    }
}
