namespace Business.JsonData
{
    /// <summary>
    /// Recycle-bin entry. The times are kept as strings, exactly as received, and are not parsed
    /// here.
    /// </summary>
    public class DataRecycleListItemInfo
    {
        /// <summary>
        /// Id
        /// </summary>
        public int id { get; set; }
        /// <summary>
        ///   名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string identifier { get; set; }
        /// <summary>
        /// 过期时间
        /// </summary>
        public string expireTime { get; set; }
        /// <summary>
        /// 删除时间
        /// </summary>
        public string recycleTime { get; set; }
        /// <summary>
        /// 文件类型
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 用户Id
        /// </summary>
        public string userId { get; set; }
    }
}
