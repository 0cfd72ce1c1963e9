/*
 * Four line styles, Normal through Round, valued 0 to 3.
 */
namespace Business.Enum
{
    public enum MMLineType
    {
        Normal,
        Poly,
        Curve,
        Round
    }
}
