/*
 * Property bag for a workspace: name, identifier, root and last-opened file identifiers, times
 * kept as strings, a file count and a device code.
 */
namespace Business.ICloud;


public class WorkSpaceInfo
{
    public string name { get; set; }
    public string identifier { get; set; }
    public string rootFileIdentifier { get; set; }
    public string lastOpenFileID { get; set; }
    public string createTime { get; set; }
    public string modifyTime { get; set; }
    public string uploadTime { get; set; }
    public int tfileCount { get; set; }
    public string deviceCode { get; set; }
}
