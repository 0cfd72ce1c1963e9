/*
 * Uses the same numbers as System.Drawing.FontStyle; BoldItalic (3) is Blod (1) plus Italic (2).
 */
namespace Business.Enum
{
    /// <summary>
    /// 字体风格
    /// NodeFontStyle
    /// </summary>
    public enum NodeFontStyle
    {
        Regular = 0,
        Blod = 1,
        Italic = 2,
        BoldItalic = 3,
        Underline = 4,
        Strikeout = 8
    }
}
