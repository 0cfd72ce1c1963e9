/*
 * Integer school id, school name, and a list of ClassInfo entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Business.JsonData;


public class SchoolInfo
{
    public int schoolId { get; set; }
    public string schoolName { get; set; }
    public List<ClassInfo> classInfo { get; set; }
}
