using System.Windows.Media;

namespace FormulaCommons
{
    /// <summary>
    /// A drawing visual of the editor (text, selection, caret) that can also hold child visuals.
    /// </summary>
    public class EditorInnerVisual : DrawingVisual
    {
    }
}
