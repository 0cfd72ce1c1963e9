namespace DAL
{
    /// <summary>
    /// 仓库所操作的SQLite存储
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>用户自己的导图（本地存储）</summary>
        Local = 0,
        /// <summary>云端视图中下载的副本</summary>
        CloudClient,
        /// <summary>回收站</summary>
        LocalRecycle
    }
}
