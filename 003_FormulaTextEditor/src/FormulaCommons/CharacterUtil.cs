/*
 * Classifies single characters for turning typed text into LaTeX: bracket tests look the character
 * up in two parallel strings, while letter, digit and Greek tests are plain code-point range
 * checks.
 */
namespace FormulaCommons
{
    /// <summary>
    /// Character classes used when typed text is turned into LaTeX; full-width brackets count as brackets.
    /// </summary>
    public static class CharacterUtil
    {
        private const string LeftBraces = "([{（【｛";
        private const string RightBraces = ")]}）】｝";

        public static bool IsLeftBrace(char c)
        {
            return LeftBraces.IndexOf(c) >= 0;
        }

        public static bool IsRightBrace(char c)
        {
            return RightBraces.IndexOf(c) >= 0;
        }

        public static bool IsBrace(char c)
        {
            return IsLeftBrace(c) || IsRightBrace(c);
        }

        /// <summary>
        /// The two strings pair by position, so ')' maps to '(' and '】' to '【'; any other character
        /// gives char.MinValue.
        /// </summary>
        public static char FindLeftBraceByRight(char c)
        {
            var index = RightBraces.IndexOf(c);
            return index >= 0 ? LeftBraces[index] : char.MinValue;
        }

        public static bool IsLetter(char c)
        {
            // Only ASCII letters count, so accented or full-width letters return false.
            return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
        }

        public static bool IsNum(char c)
        {
            return c >= '0' && c <= '9';
        }

        public static bool IsGraceChar(char c)
        {
            return c >= 'Α' && c <= 'Ω' || c >= 'α' && c <= 'ω';
        }
    }
}
