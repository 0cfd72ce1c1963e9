namespace Business.JsonData;


/// <summary>
/// Used to download cloud files, but the uploaded data information cannot be obtained
/// </summary>
public class ServerSpaceModel
{
    public string identifier { get; set; }
    public string rootFileIdentifier { get; set; }
    public string name { get; set; }
    public string lastOpenFileID { get; set; }
}
