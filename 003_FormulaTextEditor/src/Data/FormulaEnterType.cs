/*
 * Kinds of formula entry, with None as the default value.
 */
namespace FormulaTextEditor.Data
{
    public enum FormulaEnterType
    {
        None,
        Script,
        Fraction,
        Operator,
        Expression
    }
}
