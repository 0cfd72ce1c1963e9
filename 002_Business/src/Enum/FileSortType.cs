/*
 * Three file sort keys: creation time, modification time, or name.
 */
namespace Business.Enum
{
    public enum FileSortType
    {
        CreateTime,
        ModifyTime,
        Name
    }
}
