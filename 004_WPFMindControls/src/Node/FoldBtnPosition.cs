/*
 * Three placement values: left, right and bottom.
 */
namespace WPFMindControls.Node
{
    public enum FoldBtnPosition
    {
        Left,
        Right,
        Bottom
    }
}
