using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FormulaCommons
{
    /// <summary>
    /// A link on a span of the editor text; LinkRects are the drawn areas, filled on each draw.
    /// </summary>
    public class LinkInfo
    {
        public LinkInfo(string link, Range range)
        {
            Link = link;
            LinkRange = range;
        }

        public string Link { get; set; }

        public Range LinkRange { get; set; }

        public bool Lost { get; set; }

        public string LinkPath { get; set; }

        public string LinkNodeId { get; set; }

        public string LinkUri { get; set; }

        public IEnumerable<Rect> LinkRects { get; set; } = new List<Rect>();

        public LinkInfo Clone()
        {
            LinkInfo info = (LinkInfo)MemberwiseClone();
            info.LinkRects = LinkRects.ToList();
            return info;
        }
    }
}
