/*
 * Carries state, token and a list of WorkspaceDelRecord entries; the constructor creates the list
 * so it starts empty rather than null.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Newtonsoft.Json;

namespace Business.ICloud;


public class WorkspaceDelInfo

{
    public string state { get; set; }
    public string token { get; set; }
    public List<WorkspaceDelRecord> data { get; set; }
    public WorkspaceDelInfo()
    {
        data = new List<WorkspaceDelRecord>();
    }
}
