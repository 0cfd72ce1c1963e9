/*
 * Reads and writes workspaces in the SQLite store chosen by the constructor's type. Reading one
 * workspace rebuilds its model tree: map rows are linked through their child identifier lists,
 * each map gets its workspace and its nodes, and the root map is looked up last. Writes are handed
 * to ORMDataManager.Change as an insert-or-replace DataInfo rather than written here.
 */
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Sync;
using DAL;
using Entity;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 工作空间数据仓储
    /// </summary>
    public class WorkSpaceRepository
    {
        private readonly DatabaseType _databaseType;

        public WorkSpaceRepository(DatabaseType databaseType)
        {
            _databaseType = databaseType;
        }

        /// <summary>
        /// 存储中的全部工作空间（不含导图）
        /// </summary>
        public List<WorkSpaceModel> GetAll()
        {
            return SQLiteHelper.Query<WorkSpaceTable>(SQLiteHelper.StoreName(_databaseType)).ToModelList();
        }

        /// <summary>
        /// 读取一个工作空间，onlyWorkSpace为false时连同导图树及各导图的节点；不存在时返回null
        /// </summary>
        public WorkSpaceModel GetWorkSpaceModel(string identifier, bool onlyWorkSpace)
        {
            string store = SQLiteHelper.StoreName(_databaseType);
            var workSpace = SQLiteHelper.Query<WorkSpaceTable>(store, "WHERE identifier = @p0", identifier).FirstOrDefault().ToModel();
            if (workSpace == null || onlyWorkSpace)
            {
                return workSpace;
            }
            // All of the workspace's maps are read flat first, so the linking loop can find a
            // child whatever its row order.
            var maps = SQLiteHelper.Query<FileTable>(store, "WHERE workSpaceIdentifier = @p0", identifier).ToModelList();
            foreach (var map in maps)
            {
                foreach (var childId in map.ChildsIdentifiers)
                {
                    // Child identifiers with no matching map are skipped. For example, if map A
                    // lists children [B, X] and there is no X row, A gets only B and B's parent
                    // becomes A.
                    var child = maps.Find(p => p.Identifier == childId);
                    if (child != null)
                    {
                        map.ChildFileModels.Add(child);
                        child.ParentFileModel = map;
                    }
                }
            }
            var nodeRepository = new NodeRepository(_databaseType);
            foreach (var map in maps)
            {
                map.WorkSpaceModel = workSpace;
                nodeRepository.GetNodeModelsByMap(map);
            }
            // This is null when the root identifier matches none of the loaded maps.
            workSpace.rootFileModel = maps.Find(p => p.Identifier == workSpace.rootFileIdentifier);
            return workSpace;
        }

        public void SaveToDatabase(List<WorkSpaceModel> list, bool fromCloud = false)
        {
            // ToList copies the list, so later changes to the caller's list do not alter the
            // queued change; the models themselves are shared.
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.InsertOrReplace, WorkSpaceModels = list.ToList(), FromCloud = fromCloud });
        }

        /// <summary>
        /// 上传成功后记下服务器的上传时间并保存
        /// </summary>
        public void SaveToDatabase(List<WorkSpaceModel> list, string uploadTime)
        {
            // The upload time is set on each model before saving, and fromCloud is passed as true.
            list.ForEach(p => p.UploadTime = uploadTime);
            SaveToDatabase(list, true);
        }
    }
}
