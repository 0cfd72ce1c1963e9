/*
 * Pairs a node with two path strings and a level number; no behaviour.
 */
namespace Business.BusinessModel.Model
{
    public class LinkAssociateModel
    {
        public NodeModel NodeModel { get; set; }
        public string LinkPath { get; set; }
        public string BriefLinkPath { get; set; }
        public int level { get; set; }
    }
}
