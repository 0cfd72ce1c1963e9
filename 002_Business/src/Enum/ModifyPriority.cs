/*
 * Priority levels in rising order, None (0) through High (3), so they compare numerically.
 */
namespace Business.Enum
{
    public enum ModifyPriority
    {
        None,
        Low,
        Medium,
        High,
    }
}
