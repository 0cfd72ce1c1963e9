/*
 * Stand-in for MindMath.Data.AssociateTextInfo of the maker's formula engine: the text before the
 * caret that suggestions are looked up for.
 */
namespace MindMath.Data
{
    public class AssociateTextInfo
    {
        public string AssociateText { get; set; }

        public string OriginText { get; set; }

        public bool isFraction { get; set; }
    }
}
