/*
 * Token and state strings plus a list of SchoolInfo held in studentInfo.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Business.JsonData;


public class SchoolResult
{
    public string token { get; set; }
    public string state { get; set; }
    public List<SchoolInfo> studentInfo { get; set; }
}
