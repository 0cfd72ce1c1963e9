using System;

namespace Business.Enum
{
    /// <summary>
    /// Values run 0, 1, 2 in declaration order.
    /// </summary>
    [Flags]
    public enum DownloadChannel
    {
        SchoolUpdate,
        Teacher,
        MindNet
    }
}
