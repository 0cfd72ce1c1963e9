using System.Collections.Generic;
using System.Windows;

namespace FormulaCommons
{
    public enum CurrentVaildPasteType
    {
        Text,
        TextAndFormula
    }

    /// <summary>
    /// The process-wide store of the last copy with formulas and links. It is pasted as such only while
    /// the system clipboard still holds that copy's text; otherwise the system text is pasted.
    /// </summary>
    public class TextClipBoard
    {
        private static TextClipBoard m_default;

        public static TextClipBoard DefaultClipBoard()
        {
            if (m_default == null)
            {
                m_default = new TextClipBoard();
            }
            return m_default;
        }

        public string TextData { get; private set; }

        public IEnumerable<FormulaContentInfo> Formulas { get; private set; } = new List<FormulaContentInfo>();

        public IEnumerable<LinkInfo> LinkInfos { get; private set; } = new List<LinkInfo>();

        public LinkInfo Link { get; private set; }

        public CurrentVaildPasteType VaildPasteType
        {
            get
            {
                if (TextData != null && Clipboard.ContainsText() && Clipboard.GetText() == TextData)
                {
                    return CurrentVaildPasteType.TextAndFormula;
                }
                return CurrentVaildPasteType.Text;
            }
        }

        /// <summary>
        /// start is where the copy began in its source; the formula and link indices are already relative to it.
        /// </summary>
        public void CopyTextAndFormulas(int start, string text, List<FormulaContentInfo> formulas, List<LinkInfo> linkInfos)
        {
            TextData = text;
            Formulas = formulas;
            LinkInfos = linkInfos;
        }

        public void CopyLink(LinkInfo link)
        {
            Link = link.Clone();
        }
    }
}
