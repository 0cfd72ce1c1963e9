/*
 * Stores one matched LaTeX category and its weight as public mutable fields, and formats them with
 * a short label such as [Greek,2].
 */
namespace Business.JsonData
{
    public class MatchLatexScore
    {
        // matchType
        public MatchLatexType LatexType;

        // 权重值
        public int Score;

        /// <summary>
        /// Several labels are shortened forms of the enum name, such as Supper, Sub, Perm and Lim.
        /// Any value not listed, including an undefined integer cast to the enum, becomes None.
        /// </summary>
        public static string MatchLatexTypeToString(MatchLatexType latexType)
        {
            string strResult = null;

            switch (latexType)
            {
                case MatchLatexType.Greek:
                    strResult = "Greek";
                    break;
                case MatchLatexType.Trigon:
                    strResult = "Trigon";
                    break;
                case MatchLatexType.SuperScript:
                    strResult = "Supper";
                    break;
                case MatchLatexType.SubScript:
                    strResult = "Sub";
                    break;
                case MatchLatexType.Permutation:
                    strResult = "Perm";
                    break;
                case MatchLatexType.Degree:
                    strResult = "Degree";
                    break;
                case MatchLatexType.Log:
                    strResult = "Log";
                    break;
                case MatchLatexType.BoxType:
                    strResult = "Box";
                    break;
                case MatchLatexType.Limitation:
                    strResult = "Lim";
                    break;
                case MatchLatexType.Vector:
                    strResult = "Vector";
                    break;
                case MatchLatexType.NormalProcess:
                    strResult = "Process";
                    break;
                case MatchLatexType.NormalLetters:
                    strResult = "Letters";
                    break;
                default:
                    strResult = "None";
                    break;
            }
            return strResult;
        }

        /// <summary>
        /// No validation is done: any enum value and any weight, zero or negative included, is
        /// accepted and later summed by MatchItemScore.GetScore.
        /// </summary>
        public MatchLatexScore(MatchLatexType latexType, int score)
        {
            this.LatexType = latexType;
            this.Score = score;
        }

        /// <summary>
        /// Both fields are value types, so the clone is fully independent of this instance.
        /// </summary>
        public virtual MatchLatexScore Clone()
        {
            return new MatchLatexScore(this.LatexType, this.Score);
        }

        public override string ToString()
        {
            return string.Format("[{0},{1}]", MatchLatexTypeToString(this.LatexType), this.Score);
        }
    }
}
