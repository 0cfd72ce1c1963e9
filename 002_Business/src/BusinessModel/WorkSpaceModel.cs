/*
 * Holds a workspace's metadata and its root map model, and derives the rest from that root: the
 * map list is fetched from the root on each access, the map to show on load is chosen from that
 * list, and image saving is passed on to it. DataUpdate copies every public writable property from
 * another instance by reflection. CopyInstance builds a new instance through DataUpdate and then
 * gives it a deep copy of the root model.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Entity.DbEntities;
using Newtonsoft.Json;
using Business.BusinessModel.Undo;
using Business.Enum;

namespace Business.BusinessModel
{
    /// <summary>
    /// 工作空间 model 
    /// </summary>
    public class WorkSpaceModel
    {
        #region Property

        public bool CanSave { get; set; }

        /// <summary>
        /// 获取或设置 当前工作空间的唯一标识。
        /// </summary>
        public string identifier { get; set; }

        //工作空间关联码
        public string referenceCode { get; set; }

        /// <summary>
        /// 获取或设置 根文件的唯一标识。
        /// </summary>
        public string rootFileIdentifier { get; set; }

        /// <summary>
        /// 获取或设置 此工作空间的名称。
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 记录上次打开图纸，用于加载时展示
        /// </summary>
        public string  lastOpenFileID { get; set; }

        /// <summary>
        /// 获取或设置 此工作空间的根文件模型对象。
        /// </summary>
        public MapModel rootFileModel { get; set; }

        /// <summary>
        /// 获取图形节点模型的集合
        /// </summary>
        public List<MapModel> MapModels
        {
            // Computed on every read by calling GetAllMaps, so it has no setter and DataUpdate
            // skips it. Code that reads it several times, as GetLastShowMapModel does, asks the
            // root for the list each time.
            get { return GetAllMaps(); }
        }

        /// <summary>
        /// The setters below assign only when the value differs, and they do nothing else, so they
        /// behave like plain auto-properties.
        /// </summary>
        private string uploadTime;
        public string UploadTime
        {
            get { return uploadTime; }
            set
            {
                if (uploadTime != value)
                {
                    uploadTime = value;
                }
            }
        }

        private string createTime;
        public string CreateTime
        {
            get { return createTime; }
            set
            {
                if (createTime != value)
                {
                    createTime = value;
                }
            }
        }

        private string modifyTime;
        public string ModifyTime
        {
            get { return modifyTime; }
            set
            {
                if (modifyTime != value)
                {
                    modifyTime = value;
                }
            }
        }

        private string deviceCode;
        public string DeviceCode
        {
            get { return deviceCode; }
            set
            {
                if (deviceCode != value)
                {
                    deviceCode = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// 获取所有地图模型。
        /// </summary>
        public List<MapModel> GetAllMaps()
        {
            // A workspace without a root yields an empty list rather than null, so callers can
            // test Count directly.
            if (rootFileModel == null)
            {
                return new List<MapModel>();
            }

            return rootFileModel.GetAllMapModel();
        }

        /// <summary>
        /// 初始化工作空间模型类 的新实例。
        /// </summary>
        public WorkSpaceModel()
        {
            CanSave = true;
            // Each new instance gets a fresh GUID. DataUpdate then replaces it with the source's
            // value, so a copy made by CopyInstance keeps the original's reference code.
            referenceCode = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// First looks for the map whose Identifier equals lastOpenFileID, then takes the first map
        /// in list order; both passes skip folders and maps without a root node. For example, with
        /// maps [folder F, map A without root node, map B] and lastOpenFileID naming A, the first
        /// pass rejects A and the second returns B. Returns null when no map qualifies.
        /// </summary>
        public MapModel GetLastShowMapModel()
        {
            if (MapModels.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(lastOpenFileID))
            {
                foreach (MapModel mapModel in MapModels)
                {
                    if (mapModel.Identifier.Equals(lastOpenFileID) && mapModel.FileType != MMMapType.Group
                        && mapModel.RootNodeModel!=null)
                    {
                        return mapModel;
                    }
                }
            }

            foreach (MapModel mapModel in MapModels)
            {
                if (mapModel != null && mapModel.FileType != MMMapType.Group
                    && mapModel.RootNodeModel != null)
                {
                    return mapModel;
                }
            }

            return null;

        }

        /// <summary>
        /// 保存图像。
        /// </summary>
        public void SaveImage()
        {
            if (rootFileModel != null)
            {
                rootFileModel.SaveImage();
            }
        }

        /// <summary>
        /// 设置当前Model
        /// </summary>
        /// <param name="workSpace"></param>
        public void DataUpdate(WorkSpaceModel workSpace)
        {
            if (workSpace != null)
            {
                // Only public instance properties are listed, so the private backing fields are
                // filled through their public wrappers. References such as rootFileModel are
                // assigned as they are, not cloned.
                PropertyInfo[] property = typeof(WorkSpaceModel).GetProperties();

                foreach (PropertyInfo pro in property)
                {
                    if (!pro.CanWrite)
                    {
                        continue;
                    }

                    pro.SetValue(this, pro.GetValue(workSpace));
                }
            }
        }

        /// <summary>
        /// The copy receives a deep copy of rootFileModel whose WorkSpaceModel back-reference points
        /// at the copy; this instance keeps its own root. Any exception is swallowed and null is returned.
        /// </summary>
        public WorkSpaceModel CopyInstance()
        {
            try
            {
                var deepCopy = new WorkSpaceModel();

                deepCopy.DataUpdate(this);

                var rootCopy = rootFileModel?.CopyInstance();
                if (rootCopy != null)
                {
                    deepCopy.rootFileModel = rootCopy;
                    rootCopy.WorkSpaceModel = deepCopy;
                }

                return deepCopy;
            }
            catch (Exception ex)
            {

            }

            return null;

        }

    }
}
