/*
 * Loads local workspaces into model trees, writes batches of DataInfo changes to the SQLite
 * stores, pushes the same changes to the server, and runs work on one background chain. RunTask
 * links every job after the previous one, so jobs run one at a time in submission order.
 * LocalChange and the internal Change both end in Apply, which writes a batch in one store
 * transaction; Change routes local-store writes through DataInstanceManager instead. CloudChange
 * uploads inserts and replacements, writes the returned upload time back locally, then deletes
 * removed items on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.ICloud;
using DAL;
using Infrastucture;
using Infrastucture.EventNames;

namespace Business.BusinessModel.Sync
{
    /// <summary>
    /// 本地数据的加载与写入：把工作空间读成模型树，把数据差异写入存储，按顺序运行后台任务
    /// </summary>
    public class ORMDataManager
    {
        /// <summary>
        /// This is created on the first GetInstance call and reused afterwards.
        /// </summary>
        private static ORMDataManager _instance;

        /// <summary>
        /// 后台任务依次排在这个任务之后，保证写入顺序
        /// </summary>
        private Task _lastTask = Task.FromResult(true);

        /// <summary>
        /// 当前账户（邮箱）：存储与账户设置在它的数据目录中打开（LocalConfigHelper.GetUserFolder），游客为空
        /// </summary>
        public string UserAccount { get; set; }

        public static ORMDataManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ORMDataManager();
            }
            return _instance;
        }

        /// <summary>
        /// 关闭已打开的存储，之后按当前账户的数据目录重新打开
        /// </summary>
        public void ClearDataCatch()
        {
            // Closing is enough: SQLiteHelper keys connections by full path under the current user
            // folder, so the next access opens the files of whichever account is current then.
            SQLiteHelper.CloseAll();
        }

        /// <summary>
        /// 读取本地存储中的全部工作空间（含导图树与节点）
        /// </summary>
        public void LoadLocalData(DataInstanceManager.Completion completion, bool runAsync)
        {
            if (runAsync)
            {
                // The queued call passes runAsync as false, so the load itself runs on the task
                // chain and completion is invoked on that background thread.
                RunTask(null, () => LoadLocalData(completion, false));
                return;
            }
            var repository = new WorkSpaceRepository(DatabaseType.Local);
            // GetAll supplies only the identifiers here; each workspace is then read again in
            // full, with its maps and nodes.
            completion?.Invoke(repository.GetAll().Select(p => repository.GetWorkSpaceModel(p.identifier, false)).ToList());
        }

        /// <summary>
        /// 在后台依次执行任务，结束后以是否成功回调
        /// </summary>
        public void RunTask(Action<bool> done, Action work)
        {
            lock (this)
            {
                // ContinueWith runs the next job whether or not the previous one succeeded. The
                // lock keeps two callers from chaining onto the same task, which would let their
                // jobs run side by side.
                _lastTask = _lastTask.ContinueWith(t =>
                {
                    bool success = true;
                    try
                    {
                        // Exceptions from work are caught and logged, so the chain keeps going
                        // after a failed job and done receives false.
                        work();
                    }
                    catch (Exception e)
                    {
                        success = false;
                        Logger.LogException("后台任务出错", e);
                    }
                    done?.Invoke(success);
                });
            }
        }

        /// <summary>
        /// 把用户的数据差异在一次事务中写入本地存储
        /// </summary>
        public void LocalChange(List<DataInfo> dataInfos, Action<bool> finished)
        {
            bool success = true;
            try
            {
                // The whole batch goes through one transaction; if any change fails, none of the
                // batch stays written.
                Apply(DatabaseType.Local, dataInfos);
            }
            catch (Exception e)
            {
                success = false;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(new TrackedMessage("本地数据保存出错！", MessageType.Exception, e));
            }
            finished?.Invoke(success);
        }

        /// <summary>
        /// 把已存入本地的数据差异推送到云端：新增与修改的工作空间、导图（连同本地存储中它的全部节点）和节点经增量上传发送，
        /// 上传时间如增量上传一样记下；删除的工作空间、导图与节点在云端逐一删除；以是否成功回调
        /// </summary>
        public void CloudChange(List<DataInfo> dataInfos, Action<bool> finished)
        {
            bool success = true;
            try
            {
                var serverHelp = new ServerHelp();
                // Inserts and replacements go out together in one upload request. Deletions are
                // handled afterwards, even if the upload failed.
                var changes = dataInfos.Where(p => p.DataType == DataInfoType.InsertOrReplace).ToList();
                if (changes.Any())
                {
                    var spaces = changes.SelectMany(p => p.WorkSpaceModels).Distinct().ToList();
                    var maps = changes.SelectMany(p => p.MapModels).Distinct().ToList();
                    string store = SQLiteHelper.StoreName(DatabaseType.Local);
                    // For every changed map, all of its nodes now in the local store are sent, not
                    // only the changed ones. Separately changed nodes are added only when their
                    // map is not already in that set, so they are not sent twice.
                    var nodes = maps.SelectMany(m => SQLiteHelper.Query<Entity.NodeTable>(store, "WHERE mapIdentifier = @p0", m.Identifier).ToModelList()).Concat(changes.SelectMany(p => p.NodeModels)
                        .Where(n => !maps.Any(m => m.Identifier == n.MapIdentifier))).Distinct().ToList();
                    var uploadDataInfo = new UploadDataInfo();
                    uploadDataInfo.ServerSpaceModels.AddRange(spaces.ToEntityList());
                    uploadDataInfo.ServerMapModels.AddRange(maps.ToEntityList());
                    uploadDataInfo.ServerNodeModels.AddRange(nodes.ToEntityList());
                    uploadDataInfo.ImageRecords.AddRange(ServerHelp.ImageRecords(nodes));
                    DataUploadResult dataUploadResult;
                    serverHelp.UploadFileData(User.Instance, uploadDataInfo, out dataUploadResult);
                    // 与增量上传一样：用户仍在线且仍是上传的账户时才记下上传时间
                    var uploadTime = dataUploadResult.UploadTime;
                    // Success needs a non-empty upload time, an online user, and a result that
                    // either names no account or names the current account. Otherwise no upload
                    // time is written locally.
                    success = !string.IsNullOrEmpty(uploadTime) && User.Instance.isOnline
                        && (string.IsNullOrEmpty(dataUploadResult.UserEmail) || User.Instance.Email == dataUploadResult.UserEmail);
                    if (success)
                    {
                        DataInstanceManager.DataTransactionChangeAction(() =>
                        {
                            // These saves pass fromCloud as true and go back through Change into
                            // DataInstanceManager.
                            new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(spaces, uploadTime);
                            new MapRepository(DatabaseType.Local).SaveToDatabase(maps, uploadTime);
                        });
                    }
                }
                var deletions = dataInfos.Where(p => p.DataType == DataInfoType.Delete).ToList();
                if (deletions.Any())
                {
                    // DeleteData is called before success is checked, so deletions still run after
                    // a failed upload. The result is true only if both parts succeeded.
                    success = serverHelp.DeleteData(deletions) && success;
                }
            }
            catch (Exception e)
            {
                success = false;
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(new TrackedMessage("云端数据同步出错！", MessageType.Exception, e));
            }
            finished?.Invoke(success);
        }

        /// <summary>
        /// 仓储的写入：本地存储经数据管理器排队（同步的起点），其他存储直接写入
        /// </summary>
        internal static void Change(DatabaseType databaseType, DataInfo dataInfo)
        {
            if (databaseType == DatabaseType.Local)
            {
                // Local writes are handed to DataInstanceManager.UpdateDataSource inside
                // DataTransactionChangeAction instead of being applied here.
                DataInstanceManager.DataTransactionChangeAction(() => DataInstanceManager.GetInstance().UpdateDataSource(dataInfo));
            }
            else
            {
                // Other stores are written immediately, in this call, in their own transaction.
                Apply(databaseType, new List<DataInfo> { dataInfo });
            }
        }

        private static void Apply(DatabaseType databaseType, List<DataInfo> dataInfos)
        {
            string store = SQLiteHelper.StoreName(databaseType);
            SQLiteHelper.InTransaction(store, () =>
            {
                foreach (var dataInfo in dataInfos)
                {
                    // Only InsertOrReplace is saved; any other DataType falls through to the
                    // delete branch below.
                    if (dataInfo.DataType == DataInfoType.InsertOrReplace)
                    {
                        SQLiteHelper.Save(store, dataInfo.WorkSpaceModels.ToTableList());
                        SQLiteHelper.Save(store, dataInfo.MapModels.ToTableList());
                        SQLiteHelper.Save(store, dataInfo.NodeModels.ToTableList());
                        continue;
                    }
                    // Deletes run by identifier first, then by group: every map of the listed
                    // workspaces and every node of the listed maps.
                    dataInfo.WorkSpaceModels.ForEach(p => SQLiteHelper.Execute(store, "DELETE FROM WorkSpaceTable WHERE identifier = @p0", p.identifier));
                    dataInfo.MapModels.ForEach(p => SQLiteHelper.Execute(store, "DELETE FROM FileTable WHERE identifier = @p0", p.Identifier));
                    dataInfo.NodeModels.ForEach(p => SQLiteHelper.Execute(store, "DELETE FROM NodeTable WHERE identifier = @p0", p.Identifier));
                    dataInfo.DeleteMapBySpaceIDs.ForEach(id => SQLiteHelper.Execute(store, "DELETE FROM FileTable WHERE workSpaceIdentifier = @p0", id));
                    dataInfo.DeleteNodeByMapIDs.ForEach(id => SQLiteHelper.Execute(store, "DELETE FROM NodeTable WHERE mapIdentifier = @p0", id));
                }
            });
        }
    }
}
