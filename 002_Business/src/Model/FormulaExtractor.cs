/*
 * Gathers formula strings into one shared buffer, with one entry per line.
 */
namespace Business.Model
{
    public class FormulaExtractor
    {
        private static FormulaExtractor instance;

        /// <summary>
        /// Nothing here clears the buffer, so entries build up for the life of the single instance.
        /// </summary>
        public string formulaStr;

        private FormulaExtractor()
        {
            formulaStr = "";
        }

        public static FormulaExtractor GetInstance()
        {
            if (instance == null) {
                instance = new FormulaExtractor();
            }
            return instance;
        }

        /// <summary>
        /// Null or empty input is ignored, and a newline is added only between entries: adding "a"
        /// then "b" gives "a\nb" with no leading break.
        /// </summary>
        public void AddFormula(string formula)
        {
            if (string.IsNullOrEmpty(formula)) { return; }
            if (!string.IsNullOrEmpty(formulaStr)) {
                formulaStr += "\n";
            }
            formulaStr += formula;
        }
    }
}
