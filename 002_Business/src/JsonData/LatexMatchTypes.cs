/*
 * MatchLatexType names kinds of LaTeX match, numbered in order from None at 0. AssociateLatexType
 * gives each kind its own bit (0x1, 0x2, 0x80), so the kinds can be combined with bitwise OR.
 */
namespace Business.JsonData
{
    public enum MatchLatexType
    {
        None,
        Greek,
        Trigon,
        SuperScript,
        SubScript,
        Permutation,
        Degree,
        Log,
        BoxType,
        Limitation,
        Vector,
        NormalProcess,
        NormalLetters
    }

    public enum AssociateLatexType
    {
        None = 0x0,
        Fraction = 0x1,  // 分数
        PartFraction= 0x2,  // 部分分数 如 2分之1+1 含有分数
        DirectMatch= 0x80,  // 直接匹配  如 4a4d3129 数字连接不变
    }
}
