/*
 * Four directions: up, down, left and right.
 */
namespace FormulaTextEditor.Controls
{
    internal enum MoveDirection
    {
        Up,
        Down,
        Left,
        Right,
    }

}
