namespace FormulaTextEditor.Adorner
{
    /// <summary>
    /// A tip shown to the user; its hosts name only where it appears.
    /// </summary>
    public class TipWindow
    {
        public enum ShowPosition
        {
            PointerPosition
        }
    }
}
