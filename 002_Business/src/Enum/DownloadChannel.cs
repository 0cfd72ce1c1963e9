using System;

namespace Business.Enum
{
    /// <summary>
    /// Each channel has its own bit, so channels combine and test as flags.
    /// </summary>
    [Flags]
    public enum DownloadChannel
    {
        SchoolUpdate = 1,
        Teacher = 2,
        MindNet = 4
    }
}
