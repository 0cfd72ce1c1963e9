/*
 * Same profile fields as SchoolInfoModel, but userId has no default and starts null while other
 * strings start empty.
 */
namespace Business.JsonData;


public class Students
{
    public string userId { get; set; }
    public string name { get; set; } = "";
    public string sex { get; set; } = "";
    public string entranceYear { get; set; } = "";
    public string classes { get; set; } = "";
    public string school { get; set; } = "";
    public string email { get; set; } = "";
    public int identity { get; set; } = 1;
    public string createTime { get; set; } = "";
}
