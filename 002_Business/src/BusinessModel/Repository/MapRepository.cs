/*
 * Stores map and folder models and keeps the parent and child links between maps in step, all
 * against the store chosen by the DatabaseType given at construction. Every write goes through
 * ORMDataManager.Change, either as an insert-or-replace or as a delete. The attach and detach
 * methods edit both sides of a parent-child link before any save. The delete path reuses
 * RemoveModel, then removes the whole subtree of maps along with their nodes. Reads query SQLite
 * by workspace identifier, or filter an in-memory map tree.
 */
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Sync;
using Business.Enum;
using DAL;
using Entity;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 导图与文件夹数据仓储：保存、子图挂接与移除、可挂接子图的查找
    /// </summary>
    public class MapRepository
    {
        private readonly DatabaseType _databaseType;

        public MapRepository(DatabaseType databaseType)
        {
            _databaseType = databaseType;
        }

        public void SaveToDatabase(MapModel mapModel)
        {
            SaveToDatabase(new List<MapModel> { mapModel });
        }

        public void SaveToDatabase(List<MapModel> list, bool fromCloud = false)
        {
            // ToList hands the change its own copy of the list, so later edits to the caller's
            // list do not alter what gets written.
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.InsertOrReplace, MapModels = list.ToList(), FromCloud = fromCloud });
        }

        /// <summary>
        /// 上传成功后记下服务器的上传时间并保存
        /// </summary>
        public void SaveToDatabase(List<MapModel> list, string uploadTime)
        {
            // Writes the timestamp into each model before saving, and marks the save as coming
            // from the cloud.
            list.ForEach(p => p.UploadTime = uploadTime);
            SaveToDatabase(list, true);
        }

        /// <summary>
        /// 保存导图及其下全部子图，连同它们的节点
        /// </summary>
        public void SaveData(MapModel mapModel)
        {
            var maps = mapModel.GetAllMapModel();
            // The nodes of every map in the tree are written in the same change as the maps
            // themselves.
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.InsertOrReplace, MapModels = maps, NodeModels = maps.SelectMany(p => p.GetNodeModels()).ToList() });
        }

        /// <summary>
        /// 把导图挂到父导图下（同一工作空间），needSave时保存两者
        /// </summary>
        public void AddSubModel(MapModel subModel, bool needSave, MapModel parentModel)
        {
            // Both checks stop duplicates, so attaching the same map twice leaves a single entry
            // in each list.
            if (!parentModel.ChildFileModels.Contains(subModel))
            {
                parentModel.ChildFileModels.Add(subModel);
            }
            if (!parentModel.ChildsIdentifiers.Contains(subModel.Identifier))
            {
                parentModel.ChildsIdentifiers.Add(subModel.Identifier);
            }
            subModel.ParentFileModel = parentModel;
            subModel.ParentIdentifier = parentModel.Identifier;
            subModel.WorkSpaceIdentifier = parentModel.WorkSpaceIdentifier;
            subModel.WorkSpaceModel = parentModel.WorkSpaceModel;
            if (needSave)
            {
                // The child and the parent go into one change, so the child's new parent link and
                // the parent's child list are stored together.
                SaveToDatabase(new List<MapModel> { subModel, parentModel });
            }
        }

        /// <summary>
        /// 把导图从父导图下取下，needSave时保存两者
        /// </summary>
        public void RemoveModel(MapModel subModel, bool needSave, MapModel parentModel)
        {
            parentModel.ChildFileModels.Remove(subModel);
            parentModel.ChildsIdentifiers.Remove(subModel.Identifier);
            // The workspace fields are left as they were, so a removed map still names its old
            // workspace.
            subModel.ParentFileModel = null;
            subModel.ParentIdentifier = null;
            if (needSave)
            {
                SaveToDatabase(new List<MapModel> { subModel, parentModel });
            }
        }

        /// <summary>
        /// 取下导图并从存储中删除它、它的全部子图及这些导图的节点；needSave时保存父导图
        /// </summary>
        public void DeleteSubModel(MapModel subModel, bool needSave, bool onlyRemove, MapModel parentModel)
        {
            // When needSave is set, this first saves the detached child and then deletes it below.
            // Only the parent's updated child list stays stored.
            RemoveModel(subModel, needSave, parentModel);
            if (onlyRemove)
            {
                return;
            }
            var maps = subModel.GetAllMapModel();
            // Nodes are deleted by the identifiers of their maps, so every node in the removed
            // maps goes, not only loaded ones.
            ORMDataManager.Change(_databaseType, new DataInfo { DataType = DataInfoType.Delete, MapModels = maps, DeleteNodeByMapIDs = maps.Select(p => p.Identifier).ToList() });
        }

        /// <summary>
        /// 存储中属于该工作空间的全部导图与文件夹
        /// </summary>
        public IEnumerable<MapModel> GetAllChildrenMapModels(WorkSpaceModel workSpaceModel)
        {
            return SQLiteHelper.Query<FileTable>(SQLiteHelper.StoreName(_databaseType), "WHERE workSpaceIdentifier = @p0", workSpaceModel.identifier).ToModelList();
        }

        /// <summary>
        /// 可挂到节点上的导图：根导图树中的导图文件，除去节点所在导图、它的上级和节点已挂的子图
        /// </summary>
        public List<MapModel> SearchFitContentMapForNodeModel(NodeModel nodeModel, MapModel rootMapModel)
        {
            var excluded = new List<MapModel>();
            // Walks up from the node's own map. For example, a node in map C, where C sits under B
            // and B under A, excludes C, B and A, so a map cannot be hung inside itself.
            for (var map = nodeModel.MapModel; map != null; map = map.ParentFileModel)
            {
                excluded.Add(map);
            }
            // Only Item-type maps qualify, and maps already hung on this node are left out.
            return rootMapModel.GetAllMapModel().FindAll(p => p.FileType == MMMapType.Item && !excluded.Contains(p)
                && !nodeModel.ContentMapIdentifiers.Contains(p.Identifier));
        }

        /// <summary>
        /// 把导图所在工作空间的修改时间更新为当前时间，needSave时保存工作空间
        /// </summary>
        public void UpdateMapsWorkspaceModifyTime(MapModel mapModel, bool needSave)
        {
            var workSpace = mapModel.WorkSpaceModel;
            if (workSpace == null)
            {
                return;
            }
            // Nothing changes when the map has no workspace.
            workSpace.ModifyTime = Common.Utils.GetCurrentTimeStamp();
            if (needSave)
            {
                new WorkSpaceRepository(_databaseType).SaveToDatabase(new List<WorkSpaceModel> { workSpace });
            }
        }
    }
}
