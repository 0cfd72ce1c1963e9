/*
 * Download payload with state and token strings plus workspace and file lists; the constructor
 * creates both lists, so they start empty rather than null.
 */
using System.Collections.Generic;
using Business.JsonData;
using Newtonsoft.Json;

namespace Business.ICloud;


public class CloudDataInfo
{
    public string token { get; set; }
    public string state { get; set; }
    public List<WorkSpaceInfo> tworkspaces{ get; set; }
    public List<ServerMapModel> tfiles { get; set; }
    public CloudDataInfo()
    {
        tworkspaces = new List<WorkSpaceInfo>();
        tfiles = new List<ServerMapModel>();
    }
}
