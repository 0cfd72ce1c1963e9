/*
 * Stand-in for the enums of the maker's formula engine (MindMath.Controls) that its editor reads.
 */
namespace MindMath.Controls
{
    /// <summary>
    /// How far a text selection covers a formula.
    /// </summary>
    public enum SelectCoverType
    {
        None,
        Partiaclly,
        Completely,
        AllNotCover
    }

    /// <summary>
    /// The side a selection runs to.
    /// </summary>
    public enum Direction
    {
        Left,
        Right
    }

    /// <summary>
    /// The side the caret leaves a formula by.
    /// </summary>
    public enum MoveOutDirection
    {
        None,
        Left,
        Right,
        Up,
        Down
    }
}
