/*
 * Scores one suggestion with three integers fixed at construction and a LaTeX type set afterwards.
 * Match details are held either as one MatchItemScore or as a list of them. The copy constructor
 * and Clone duplicate everything down to each MatchLatexScore entry, so a copy can be edited on
 * its own. The two query methods take the match type as an int but read different parts:
 * HasMatchLatex reads the single MatchScore, and IsOnlyMatchLatex reads the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Business.JsonData
{
    /// <summary>
    /// 评分细节类  原模型
    /// </summary>
    public class AssociateScore
    {

        //判断latex 的类型
        public AssociateLatexType LatexType { get; set; }

        /// <summary>
        /// Only Fraction, PartFraction and DirectMatch get their own name. Every other value prints
        /// as None.
        /// </summary>
        public static string MainTypeString(AssociateLatexType mainType)
        {
            string str = "";
            switch (mainType)
            {
                case AssociateLatexType.Fraction:
                    str = "Fraction";
                    break;
                case AssociateLatexType.PartFraction:
                    str = "PartFraction";
                    break;
                case AssociateLatexType.DirectMatch:
                    str = "DirectMatch";
                    break;
                default:
                    str = "None";
                    break;
            }
            return str;
        }

        //用于consts比较，优先级最大值
        //推荐值是consts中的优先级值
        public readonly int RecommendValue;
        //最大匹配类型 数字越小 优先级 越大
        public readonly int MaxType;
        //匹配结果中最大的类型， 越小 最大， 越大，越小
        public readonly int SumValue;

        // 从consts 匹配的结果，用于细节分析
        public MatchItemScore MatchScore { get; set; } = new MatchItemScore();
        // Posible多个匹配结果
        public List<MatchItemScore> MatchScores { get; set; } = new List<MatchItemScore>();


        /// <summary>
        /// LatexType keeps its default value, and both match containers start empty until the
        /// caller fills them.
        /// </summary>
        public AssociateScore(int recommendValue, int maxType, int sumValue)
        {
            RecommendValue = recommendValue;
            MaxType = maxType;
            SumValue = sumValue;
        }

        public AssociateScore(AssociateScore other)
        {
            RecommendValue = other.RecommendValue;
            MaxType = other.MaxType;
            SumValue = other.SumValue;
            LatexType = other.LatexType;
            // MatchItemScore.Clone rebuilds its entries, so the copy shares no mutable match data
            // with the original.
            MatchScore = other.MatchScore.Clone();
            foreach (MatchItemScore item in other.MatchScores)
            {
                MatchScores.Add(item.Clone());
            }
        }

        public virtual AssociateScore Clone()
        {
            return new AssociateScore(this);
        }

        /// <summary>
        /// When the list has entries, each one is printed on its own indented line and the single
        /// MatchScore is left out. Otherwise MatchScore is shown.
        /// </summary>
        public override string ToString()
        {
            if (MatchScores.Any())
            {
                string strTmp = "";
                foreach (MatchItemScore item in MatchScores)
                {
                    strTmp += "\n\t   ";
                    strTmp += item.ToString();
                }
                return string.Format("(Rec:{0},Max:{1},Sum:{2},Type:{3},Matchs:{4})",
                    RecommendValue, MaxType, SumValue, MainTypeString(LatexType), strTmp);
            }
            return string.Format("(Rec:{0},Max:{1},Sum:{2},Type:{3},Match:{4})",
                RecommendValue, MaxType, SumValue, MainTypeString(LatexType), MatchScore);
        }

        public bool HasMatchLatex(int nType)
        {
            if (this.MatchScore == null)
            {
                return false;
            }
            return this.MatchScore.HasMatchLatex(nType);
        }


        // 检测是不是都是数学公式匹配成功的  Greek  Tringoon 等之类的
        public bool IsOnlyMatchLatex(int nType)
        {
            if (this.MatchScores == null)
            {
                return false;
            }

            // Requires exactly one list entry, and that entry must itself hold exactly one match
            // of type nType. An empty list or several possibilities give false.
            if (this.MatchScores.Count != 1)
            {
                return false;
            }

            if (this.MatchScores[0].IsOnlyMatchLatex(nType))
            {
                return true;
            }
            return false;
        }
    }
}
