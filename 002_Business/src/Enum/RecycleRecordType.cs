/*
 * Values start at 1, so a default 0 matches no named member.
 */
namespace Business.Enum
{
    public enum RecycleRecordType
    {
        Project = 1,
        File = 2,
        Group = 3
    }
}
