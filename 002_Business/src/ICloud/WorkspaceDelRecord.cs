namespace Business.ICloud;


/// <summary>
/// A workspace deleted from the cloud, as the server records it.
/// </summary>
public class WorkspaceDelRecord
{
    public string identifier { get; set; }
    public string name { get; set; }
    public string deleteTime { get; set; }
}
