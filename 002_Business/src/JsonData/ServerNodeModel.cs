/*
 * Flat node record from a download, holding identifiers, type, text, styling, image data and links
 * as primitive values. Related nodes and maps are referenced by identifier strings rather than
 * objects, for example subNodeIdentifiers and contentMapIdentifiers. DownloadModel converts each
 * record with ToModel before storing it and resolves links later on the converted models.
 */
namespace Business.JsonData;


/// <summary>
/// Used to download cloud files, but the uploaded data information cannot be obtained
/// </summary>
public class ServerNodeModel
{
    public string identifier { get; set; }
    public string parentIdentifier { get; set; }
    public string mapIdentifier { get; set; }
    public int nodeType { get; set; }
    public bool hideSubNode { get; set; }
    public string nodeString { get; set; }
    public string contentImageURL { get; set; }
    public int alignment { get; set; }
    public string subNodeIdentifiers { get; set; }
    public string font { get; set; }
    public string textColor { get; set; }
    public string borderColor { get; set; }
    public string contentColor { get; set; }
    public string imageSize { get; set; }
    public string contentMapIdentifiers { get; set; }
    public string leftNodeIDs { get; set; }
    public string rightNodeIDs { get; set; }
    public string link { get; set; }
    public string imageUrl { get; set; }
    public string mutiContentWidth { get; set; }
    public string formulaString { get; set; }
}
