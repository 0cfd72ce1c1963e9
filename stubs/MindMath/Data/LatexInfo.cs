/*
 * Stand-in for MindMath.Data.LatexInfo of the maker's formula engine: LaTeX to insert, the span of
 * typed text it replaces and how many places the caret steps back after it.
 */
using FormulaCommons;

namespace MindMath.Data
{
    public class LatexInfo
    {
        public LatexInfo()
        {
        }

        public LatexInfo(string latex, Range replaceRange, int moveFor)
        {
            Latex = latex;
            ReplaceRange = replaceRange;
            MoveFor = moveFor;
        }

        public string Latex { get; set; }

        public Range ReplaceRange { get; set; }

        public int MoveFor { get; set; }
    }
}
