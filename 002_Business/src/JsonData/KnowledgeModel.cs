/*
 * Public fields holding an identifier, a root node identifier and node text.
 */
namespace Business.JsonData;


public class KnowledgeModel
{
    public string identifier;
    public string rootNodeIdentifier;
    public string nodeString;
}
