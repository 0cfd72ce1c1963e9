/*
 * Holds one LaTeX suggestion for a keyword together with its score, source range and origin, plus
 * console and string dumps for inspecting lists of candidates. Instances come from NewAssociate or
 * from subclasses, because the constructor is protected. ClearReplaceChar relies on the private
 * static replacement character declared at the end of the class.
 */
namespace Business.JsonData
{
    using System.Collections.Generic;
    using System;
    using Business.Model;

    public class Associate
    {
        public string keyword { get; set; }
        public string latex { get; set; }
        public int movefor { get; set; }
        public string textData { get; set; }

        public string DebugAttach { get; set; } = "";

        //添加固定latex
        public bool isStruct { get; set; } 

        /// <summary>
        /// Defaults to an all-zero score, so ToString, dump and DetailString can format Score on a
        /// freshly created object without a null check.
        /// </summary>
        public AssociateScore Score { get; set; } = new AssociateScore(0,0,0);
        public string From { get; set; } = "";
        public Range TextRange { get; set; }


        public static Associate NewAssociate()
        {
            return new Associate();
        }

        protected Associate()
        { }

        /// <summary>
        /// True only when both strings are non-null and equal under ordinal comparison. A null on
        /// either side gives false rather than an exception.
        /// </summary>
        public bool isEqualLatex(string strLatex)
        {
            if (null == this.latex || null == strLatex)
            {
                return false;
            }

            if (this.latex.Equals(strLatex))
            {
                return true;
            }

            return false;
        }

        //用于替换 Latex包含的替换符号为原来的空格
        public void ClearReplaceChar()
        {
            // Only the replacement character wrapped directly in braces or brackets is restored.
            // For example, \frac{R}{2}, where R is that character, becomes \frac{ }{2}. An
            // occurrence outside brackets stays as it is.
            string replace1 = "{" + replaceChar + "}";
            string replace2 = "[" + replaceChar + "]";
            this.latex = this.latex.Replace(replace1, "{ }").Replace(replace2, "[ ]");
        }


        /// <summary>
        /// Prints keyword, latex, movefor, TextRange, Score and From, each tab-indented. textData,
        /// isStruct and DebugAttach are not shown.
        /// </summary>
        public virtual void dump(string strTitle)
        {
            if (!string.IsNullOrEmpty(strTitle))
            {
                Console.WriteLine(strTitle);
            }

            Console.WriteLine(string.Format("\tkeyword:{0}", this.keyword));
            Console.WriteLine(string.Format("\tlatex:{0}", this.latex));
            Console.WriteLine(string.Format("\tmovefor:{0}", this.movefor));
            Console.WriteLine(string.Format("\tTextRange:{0}", this.TextRange));
            Console.WriteLine(string.Format("\tScore:{0}", this.Score));
            Console.WriteLine(string.Format("\tFrom:{0}", this.From));

        }
        public override string ToString()
        {
            return string.Format("Associate(keyword: {0},latex: {1},movefor: {2},TextRange: {3}, Score: {4}, From: {5})",
                this.keyword, this.latex, this.movefor, this.TextRange, this.Score, this.From);
        }
        /// <summary>
        /// Placeholder {4} takes index, and {5} and {6} take Score and From, so the argument order
        /// differs from the placeholder numbering. The index appears only in the header line.
        /// </summary>
        public string DetailString(int index)
        {
            return string.Format("Associate - [{4}]\n\tkeyword: {0}\n\tlatex: {1}\n\tmovefor: {2}\n\tTextRange: {3} \n\tScore: {5}\n\tFrom: {6}",
                this.keyword, this.latex, this.movefor, this.TextRange, index, this.Score, this.From);
        }

        public static void dumpAssociateList(List<Associate> nonContextSolutions, string strTitle)
        {
            if (!string.IsNullOrEmpty(strTitle))
            {
                Console.WriteLine(string.Format("\n-----List<Associate> {0},Count:{1}-----", strTitle, nonContextSolutions.Count));
            }
            int nIndex = 0;
            foreach (Associate item in nonContextSolutions)
            {
                // Each entry is headed by its runtime type name and zero-based position, for
                // example Associate - [0], so subclass instances can be told apart.
                item.dump(string.Format("{1} - [{0}]", nIndex, item.GetType().Name));
                nIndex++;
            }
        }

        private static int replaceInt = 11034;

        /// <summary>
        /// Static initializers run in textual order, so replaceInt is already set here. Declaring
        /// it after this line would make replaceChar the zero character.
        /// </summary>
        private static char replaceChar = (char)replaceInt;
    }
}
