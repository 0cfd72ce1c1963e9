/*
 * Holds a snapshot of editor content: the text, the selection, the insertion point, all formula
 * atoms and the selected ones, the active formula and link data. It does no checking.
 */
using System.Collections.Generic;

using FormulaCommons;
using FormulaTextEditor.Drawer.TextLayout;
using MindMath.Controls;

namespace FormulaTextEditor.Visuals
{
    public class EditorContentInfo
    {
        public Range SelectedRange { get; set; }

        public int InsertLocation { get; set; }

        public string Text { get; set; }

        public List<FormulaOrderAtom> FormulaAtoms { get; set; }

        public List<FormulaOrderAtom> SelectedFormulaAtoms { get; set; }

        public Formula ActiveFormula { get; set; }

        public List<LinkInfo> LinkInfos { get; set; }
    }
}
