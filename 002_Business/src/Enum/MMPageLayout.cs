namespace Business.Enum
{
    /// <summary>
    /// 布局类型: 单向导图/横向脑图/经典脑图
    /// </summary>
    public enum PageLayoutType
    {
        /// <summary>
        /// The numbers are fixed explicitly, so they should stay the same if the enum is reordered.
        /// </summary>
        VertiLayout = 0,
        HoriLayout = 1,
        Classical = 2
    }

    /// <summary>
    /// 节点方向
    /// </summary>
    public enum MMNodeDirection
    {
        /// <summary>
        /// None is used when a node has no side, as with the root.
        /// </summary>
        None,
        Right,
        Left
    }

    /// <summary>
    /// 文本对齐
    /// </summary>
    public enum MMTextAlignment
    {
        /// <summary>
        /// Unknown is the default value (0), used when no alignment has been set.
        /// </summary>
        Unknown,
        Left,
        Right,
        Center
    }
}
