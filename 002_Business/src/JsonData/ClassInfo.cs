using System;
using System.Collections.Generic;

namespace Business.JsonData
{
    /// <summary>
    /// Class record with its student list; students may be null when none are set.
    /// </summary>
    public class ClassInfo
    {
        /// <summary>
        /// id
        /// </summary>
        public Int32 id { get; set; }
        /// <summary>
        /// 班级名称
        /// </summary>
        public string className { get; set; }

        /// <summary>
        /// 学生列
        /// </summary>
        public List<Students> students { get; set; }
    }
}
