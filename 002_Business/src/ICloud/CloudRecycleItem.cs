/*
 * Holds a recycled entry: name, identifier, recycle time text, one workspace, its file records and
 * an integer type.
 */
using System.Collections.Generic;
using Business.JsonData;

namespace Business.ICloud;


public class CloudRecycleItem
{
    public string name { get; set; }
    public string identifier { get; set; }
    public string recycleTime { get; set; }
    public WorkSpaceInfo tworkspace { get; set; }
    public List<ServerMapModel> tfiles { get; set; }
    public int type { get; set; }
}
