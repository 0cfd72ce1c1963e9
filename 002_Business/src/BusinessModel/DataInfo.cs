/*
 * Carries one batch of data changes: workspaces, maps and nodes to insert, replace or delete
 * according to DataType, plus parent IDs whose maps or nodes are deleted in cascade.
 * DataInstanceManager builds one instance per change request, queues it, and later passes the
 * queued list on to the local store and to cloud sync. There, FromCloud keeps data that came down
 * from the cloud from being uploaded again. UpdateData folds another batch into this one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Business.BusinessModel
{
    /// <summary>
    ///    处理的数据类型
    /// </summary>
    public class DataInfo
    {
        /// <summary>
        ///    创客空间数据列表
        /// </summary>
        public List<WorkSpaceModel> WorkSpaceModels;

        /// <summary>
        ///    文件夹或文件列表
        /// </summary>
        public List<MapModel> MapModels;

        /// <summary>
        ///    位置列表
        /// </summary>
        public List<NodeModel> NodeModels;

        /// <summary>
        ///    根据地图id删除对应位置信息（级联删除）
        /// </summary>
        public List<string> DeleteNodeByMapIDs;

        /// <summary>
        ///     根据空间id删除对应的全部文件 (级联删除)
        /// </summary>
        public List<string> DeleteMapBySpaceIDs;

        /// <summary>
        ///    数据操作类型：更新或删除
        /// </summary>
        public DataInfoType DataType;

        /// <summary>
        ///    云端来的数据（下载的数据、记下的上传时间）：存入本地后不再同步到云端
        /// </summary>
        public bool FromCloud;

        public DataInfo()
        {
            // All five lists start empty, so callers and UpdateData can add to them without null
            // checks; DataType keeps its enum default until a caller sets it.
            WorkSpaceModels = new List<WorkSpaceModel>();
            MapModels = new List<MapModel>();
            NodeModels = new List<NodeModel>();
            DeleteNodeByMapIDs = new List<string>();
            DeleteMapBySpaceIDs = new List<string>();
        }

        /// <summary>
        ///     dataInfo合并
        /// </summary>
        /// <param name="dataInfo"></param>
        public void UpdateData(DataInfo dataInfo)
        {
            // Each list of the argument is appended and then deduplicated with Distinct, which
            // uses the models' default equality. A null list in the argument is skipped. The
            // argument's DataType and FromCloud are not merged into this batch.
            if (dataInfo.WorkSpaceModels != null)
            {
                this.WorkSpaceModels.AddRange(dataInfo.WorkSpaceModels);
                this.WorkSpaceModels = this.WorkSpaceModels.Distinct().ToList();
            }

            if (dataInfo.MapModels != null)
            {
                this.MapModels.AddRange(dataInfo.MapModels);
                this.MapModels = this.MapModels.Distinct().ToList();
            }

            if (dataInfo.NodeModels != null)
            {
                this.NodeModels.AddRange(dataInfo.NodeModels);
                this.NodeModels = this.NodeModels.Distinct().ToList();
            }

            if (dataInfo.DeleteMapBySpaceIDs != null)
            {
                this.DeleteMapBySpaceIDs.AddRange(dataInfo.DeleteMapBySpaceIDs);
                this.DeleteMapBySpaceIDs = this.DeleteMapBySpaceIDs.Distinct().ToList();
            }
            if (dataInfo.DeleteNodeByMapIDs != null)
            {
                this.DeleteNodeByMapIDs.AddRange(dataInfo.DeleteNodeByMapIDs);
                this.DeleteNodeByMapIDs = this.DeleteNodeByMapIDs.Distinct().ToList();
            }
        }

        /// <summary>
        ///    判断数据是否有内容
        /// </summary>
        public bool CheckHasDataContent()
        {
            // Only the three model lists count here, so a batch that holds just cascade-delete IDs
            // reports no content.
            if (WorkSpaceModels.Any() || MapModels.Any() || NodeModels.Any())
            {
                return true;
            }

            return false;
        }
    }
}
