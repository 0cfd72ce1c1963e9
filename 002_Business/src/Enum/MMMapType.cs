namespace Business.Enum
{
    /// <summary>
    /// An entry is either a folder (Group) or a single map file (Item).
    /// </summary>
    public enum MMMapType
    {
        /// <summary>
        /// 文件夹
        /// </summary>
        Group,
        /// <summary>
        /// 文件
        /// </summary>
        Item,
    }
}
