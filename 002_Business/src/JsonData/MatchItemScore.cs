/*
 * Collects the typed, weighted matches found for one LaTeX candidate and sums their weights into a
 * score. Entries are only ever appended, either one at a time or copied from another instance.
 * Clone rebuilds the entries, so copies never share them. The type queries compare enum values as
 * ints, so callers pass the integer value of a MatchLatexType.
 */
namespace Business.JsonData
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 评分细节类 一个 Latex 匹配可能会 对应多个字符
    /// </summary>
    public class MatchItemScore
    {
        private List<MatchLatexScore> matchLatex = new List<MatchLatexScore>();

        /// <summary>
        /// A new GUID is made for each instance. Clone does not carry it over, so each copy gets
        /// its own.
        /// </summary>
        private readonly string mStrIdentifier = Guid.NewGuid().ToString();
        public MatchItemScore()
        {
        }



        /// <summary>
        /// Always returns true. Repeated types are kept as separate entries, and all of them count
        /// toward GetScore.
        /// </summary>
        public bool AddMatchLatex(MatchLatexType latexType, int score)
        {
            MatchLatexScore tmp = new MatchLatexScore(latexType, score);
            this.matchLatex.Add(tmp);
            return true;
        }

        public bool AddMatchLatex(MatchItemScore otherScore)
        {
            // Entries are cloned rather than shared, so later changes to otherScore do not reach
            // this list.
            foreach (MatchLatexScore item in otherScore.matchLatex)
            {
                MatchLatexScore tmp = item.Clone();
                this.matchLatex.Add(tmp);
            }
            return true;
        }

        /// <summary>
        /// 计算匹配的评分值
        /// </summary>
        /// <returns></returns>
        public int GetScore()
        {
            // A plain sum of entry weights, 0 when the list is empty. For example, Greek 2 and Log
            // 3 give 5.
            int nScore = 0;
            foreach (MatchLatexScore item in this.matchLatex)
            {
                nScore += item.Score;
            }
            return nScore;
        }

        public virtual MatchItemScore Clone()
        {
            MatchItemScore matchItemClone = new MatchItemScore();
            foreach (MatchLatexScore item in this.matchLatex)
            {
                matchItemClone.AddMatchLatex(item.LatexType, item.Score);
            }
            return matchItemClone;
        }

        public void Dump(string strTitle)
        {
            if (!string.IsNullOrEmpty(strTitle))
            {
                Console.WriteLine(strTitle);
            }

            int nIndex = 0;
            foreach (MatchLatexScore item in this.matchLatex)
            {
                Console.WriteLine(string.Format("\t{0}-{1}", nIndex, item));
                nIndex++;
            }
        }

        public bool HasMatchLatex(int nType)
        {
            foreach (MatchLatexScore item in this.matchLatex)
            {
                if ((int)item.LatexType == nType)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsOnlyMatchLatex(int nType)
        {
            // A single entry is required: Greek plus Trigon gives false even when nType is Greek.
            if (this.matchLatex.Count != 1)
            {
                return false;
            }

            if ((int)(this.matchLatex[0].LatexType) == nType)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            string strRes = "";
            int nIndex = 0;
            foreach (MatchLatexScore item in matchLatex)
            {
                if (strRes.Length > 0)
                {
                    strRes += ", ";
                }
                strRes += string.Format("{0}-{1}", nIndex, item);
                nIndex++;
            }
            // An empty list prints as [-,Score:0]. Two entries, Greek 2 and Log 3, print as
            // [0-[Greek,2], 1-[Log,3],Score:5].
            if (strRes.Length == 0)
            {
                strRes = "-";
            }
            return string.Format("[{0},Score:{1}]", strRes, this.GetScore());
        }
    }
}
