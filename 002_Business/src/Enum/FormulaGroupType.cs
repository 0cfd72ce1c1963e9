/*
 * Two formula group kinds, System (0) and Custom (1).
 */
namespace Business.Enum
{
    public enum FormulaGroupType
    {
        System,
        Custom
    }
}
