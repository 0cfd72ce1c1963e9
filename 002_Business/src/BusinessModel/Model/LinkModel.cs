/*
 * Holds one link's text range, text, node id, path, URI and a lost flag, and can produce a
 * field-by-field copy of itself.
 */
namespace Business.BusinessModel.Model
{
    using Business.Model;
    public class LinkModel
    {
        public Range LinkRange { get; set; }

        public string LinkText { get; set; }

        public string LinkNodeId { get; set; }

        public string LinkPath { get; set; }

        public string LinkUri { get; set; }

        public bool LinkIsLost { get; set; }

        /// <summary>
        /// Builds a new Range from Location and Length instead of reusing the same Range value, so
        /// the copy's range is its own; the strings are immutable and can be shared.
        /// </summary>
        public LinkModel CopyedLinkModel()
        {
            return new LinkModel()
            {
                LinkRange = new Range(this.LinkRange.Location,this.LinkRange.Length),
                LinkText = this.LinkText,
                LinkNodeId = this.LinkNodeId,
                LinkPath = this.LinkPath,
                LinkUri = this.LinkUri,
                LinkIsLost = this.LinkIsLost
            };
        }
    }
}
