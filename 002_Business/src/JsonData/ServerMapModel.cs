namespace Business.JsonData;


/// <summary>
/// Used to download cloud files, but the uploaded data information cannot be obtained
/// </summary>
public class ServerMapModel
{
    public string identifier { get; set; }
    public string workSpaceIdentifier { get; set; }
    public string parentIdentifier { get; set; }
    public string rootNodeIdentifier { get; set; }
    public string name { get; set; }
    public int skinIndex { get; set; }
    public bool expanded { get; set; }
    public int type { get; set; }
    public int layoutType { get; set; }
    public int lineType { get; set; }
    /// <summary>
    /// Kept as one string; it is turned into ChildsIdentifiers through ToModel.
    /// </summary>
    public string childsIdentifiers { get; set; }
    public string uploadTime { get; set; }
    public string weights { get; set; }

    public bool priority { get; set; }
    public string deviceCode { get; set; }
}
