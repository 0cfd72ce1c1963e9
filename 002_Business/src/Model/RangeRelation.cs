/*
 * Six relations between two ranges; None (0) is a separate value from NoRelation.
 */
namespace Business.Model
{
    public enum RangeRelation
    {
        None,
        NoRelation,
        Contain,
        BeContained,
        Overlap,
        Equal
    }
}
