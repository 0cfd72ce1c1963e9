/*
 * Student profile fields whose strings start empty rather than null, plus an integer identity that
 * defaults to 1 when not set.
 */
namespace Business.JsonData;


public class SchoolInfoModel
{
    public string name { get; set; } = "";
    public string sex { get; set; } = "";
    public string entranceYear { get; set; } = "";
    public string classes { get; set; } = "";
    public string school { get; set; } = "";
    public string email { get; set; } = "";
    public int identity { get; set; } = 1;
    public string createTime { get; set; } = "";
    public string userId { get; set; } = "";
}
