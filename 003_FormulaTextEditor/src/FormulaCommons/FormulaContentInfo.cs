namespace FormulaCommons
{
    /// <summary>
    /// A copied formula: its LaTeX, its index relative to the copied text and its font size.
    /// </summary>
    public class FormulaContentInfo
    {
        public string Latex { get; set; }

        public int Index { get; set; }

        public double FontSize { get; set; }
    }
}
