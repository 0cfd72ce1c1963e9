namespace MindNetCommon
{
    /// <summary>
    /// SendUserInformation 事件携带的用户信息
    /// </summary>
    public class UserInformation
    {
        public string Email { get; set; }
    }
}
