/*
 * Holds the account name in one shared static field that starts as guest.
 */
namespace MindNetCommon
{
    /// <summary>
    /// 当前账户名：登录用户的邮箱，未登录为"guest"
    /// </summary>
    public class UserAccount
    {
        public static string Account = "guest";
    }
}
