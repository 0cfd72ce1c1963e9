/*
 * Lists five client kinds: Student, Teacher, Recycle, Guide and Cloud.
 */
namespace Business.Enum
{
    public enum ClientType
    {
        Student,
        Teacher,
        Recycle,
        Guide,
        Cloud
    }
}
