/*
 * A plain data row for one map node, with no behaviour of its own. Tree links are string
 * identifiers: the parent, the owning map, and lists of sub, left and right nodes and content
 * maps. Sizes, location and colours are strings, so whatever writes and parses them sets their
 * format. nodeType and oldNodeType are kept as integers.
 */
namespace Entity
{
    /// <summary>
    /// 节点表的一行，id列表以逗号连接，链接与公式为JSON
    /// </summary>
    public class NodeTable
    {
        public string identifier { get; set; }
        public string sourceIdentifier { get; set; }
        public string parentIdentifier { get; set; }
        public string mapIdentifier { get; set; }
        public string nodeString { get; set; }
        public string subNodeIdentifiers { get; set; }
        public string contentMapIdentifiers { get; set; }
        public string leftNodeIDs { get; set; }
        public string rightNodeIDs { get; set; }
        public string font { get; set; }
        public string link { get; set; }
        public string customContentWidth { get; set; }
        public string imageSize { get; set; }
        public string nodeSize { get; set; }
        public string nodeLocation { get; set; }
        public string contentImageUrl { get; set; }
        public string textColor { get; set; }
        public string contentColor { get; set; }
        public string borderColor { get; set; }
        public string formulaString { get; set; }
        public int nodeType { get; set; }
        public int oldNodeType { get; set; }
        public int alignment { get; set; }
        public bool hideSubNode { get; set; }
        public bool nodeImageUploaded { get; set; }
    }
}
