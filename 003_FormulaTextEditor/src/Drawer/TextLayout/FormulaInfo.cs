/*
 * Holds a formula's LaTeX source together with an integer index; the constructor only stores the
 * two values.
 */
using MindMath.Controls;
using System;

namespace FormulaTextEditor.Drawer.TextLayout
{
    public class FormulaInfo
    {
        public string Latex { get; set; }

        public int Index { get; set; }

        public FormulaInfo(string latex, int index)
        {
            Index = index;
            Latex = latex;
        }
    }
}
