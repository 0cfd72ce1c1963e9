/*
 * Pairs a formula block with a stored index. GetFormulaAtom writes that index back into the block,
 * and through it into the formula, before returning it.
 */
namespace FormulaTextEditor.Drawer.TextLayout
{
    public class FormulaOrderAtom
    {
        public FormulaBlock FormulaAtom
        {
            get;
            set;
        }

        public int Index
        {
            get;
            set;
        }

        public FormulaBlock GetFormulaAtom()
        {
            FormulaAtom.Location = Index;
            return FormulaAtom;
        }
    }
}
