/*
 * Copies a workspace, its map tree and every node of those maps into the store chosen by the
 * constructor's type, along with one recycle record. All four saves run inside a single
 * transaction, so a failure leaves none of them behind.
 */
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Extension;
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 回收站数据仓储
    /// </summary>
    public class RecycleRepository
    {
        private readonly DatabaseType _databaseType;

        public RecycleRepository(DatabaseType databaseType)
        {
            _databaseType = databaseType;
        }

        /// <summary>
        /// 把工作空间连同其导图与节点复制到回收存储，并记一条回收记录
        /// </summary>
        public void RecycleData(WorkSpaceModel workSpaceModel)
        {
            string store = SQLiteHelper.StoreName(_databaseType);
            var maps = workSpaceModel.GetAllMaps();
            SQLiteHelper.InTransaction(store, () =>
            {
                SQLiteHelper.Save(store, new[] { new RecycleRecord(workSpaceModel).ToRecycleTable() });
                SQLiteHelper.Save(store, new List<WorkSpaceModel> { workSpaceModel }.ToTableList());
                SQLiteHelper.Save(store, maps.ToTableList());
                // The nodes of all maps are flattened into one list. An exception in this or any
                // earlier Save rolls back the record and any rows already written.
                SQLiteHelper.Save(store, maps.SelectMany(p => p.GetNodeModels()).ToList().ToTableList());
            });
        }
    }
}
