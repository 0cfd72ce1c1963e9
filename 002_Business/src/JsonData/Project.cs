/*
 * Name and identifier pair held as settable string properties.
 */
namespace Business.JsonData;


public class Project
{
    public string name { get; set; }
    public string identifier { get; set; }
}
