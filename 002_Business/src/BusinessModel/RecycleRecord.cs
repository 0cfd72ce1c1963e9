/*
 * Describes an item in the recycle bin by ID, name and kind, built from either a map (folder or
 * file) or a workspace, and compares two lists of such records by ID.
 */
using System.Collections.Generic;
using Business.Enum;

namespace Business.BusinessModel
{
    public class RecycleRecord
    {
        /// <summary>
        /// 回收记录Id
        /// </summary>
        public string identifier { get; set; }

        /// <summary>
        /// 回收记录名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 回收记录类型：案例文件夹，案例，创客空间
        /// </summary>
        public RecycleRecordType type { get; set; }

        public RecycleRecord()
        { }
        /// <summary>
        ///     通过美存对象初始化
        /// </summary>
        /// <param name="source">数据源</param>
        public RecycleRecord(MapModel source)
        {
            identifier = source.Identifier;
            // A MapModel whose FileType is neither Group nor Item leaves type at the enum's
            // default value.
            if (source.FileType == MMMapType.Group)
            {
                type = RecycleRecordType.Group;
            }
            else if (source.FileType == MMMapType.Item)
            {
                type = RecycleRecordType.File;
            }
            name = source.Name;
        }

        /// <summary>
        ///     通创客空间对象初始化
        /// </summary>
        /// <param name="source">数据源</param>
        public RecycleRecord(WorkSpaceModel source)
        {
            // A workspace always maps to the Project kind.
            identifier = source.identifier;
            type = RecycleRecordType.Project;
            name = source.name;
        }
        /// <summary>
        ///    对比两个回收记录数组的结果是否相同
        /// </summary>
        /// <param name="list1"></param>
        /// <param name="list2"></param>
        /// <returns>返回是否相同的标识符</returns>
        public static bool CompairRecordList(List<RecycleRecord> list1, List<RecycleRecord> list2)
        {
            // A null list on either side counts as different, even when both lists are null.
            if (list1 == null || list2 == null)
            {
                return false;
            }
            if (list1.Count != list2.Count)
            {
                return false;
            }
            // Order is ignored, and only identifiers are compared, not names or types. Example:
            // [a, b] and [b, a] match; [a, b] and [a, c] fail on b.
            foreach (RecycleRecord first in list1)
            {
                bool finded = false;
                foreach (RecycleRecord second in list2)
                {
                    // The inner loop keeps scanning after a match; finding a first-list ID
                    // anywhere in the second list is enough.
                    if (first.identifier.Equals(second.identifier))
                    {
                        finded = true;
                    }
                }
                if (!finded)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
