/*
 * Holds the current user's email, password, token and online flag in one static instance.
 * oldPassword is excluded from the saved JSON.
 */
using Newtonsoft.Json;

namespace Business
{
    /// <summary>
    /// 当前用户；以JSON保存在用户配置中（ConfigHelper.UpdateUserLog）
    /// </summary>
    public class User
    {
        /// <summary>
        /// 共享账户的邮箱，此账户使用共享登录
        /// </summary>
        public static string ShareEmail = System.Configuration.ConfigurationManager.AppSettings["ShareEmail"] ?? "";

        [JsonIgnore]
        public static User Instance { get; } = new User();

        public string Email { get; set; }

        public string Password { get; set; }

        [JsonIgnore]
        public string oldPassword { get; set; }

        public string token { get; set; }

        public bool isOnline { get; set; }

        /// <summary>
        /// 读取保存的用户信息
        /// </summary>
        public void GetUserFromFile(User user)
        {
            // Only the four saved fields are copied; oldPassword keeps its current value, because
            // it is never saved.
            Email = user.Email;
            Password = user.Password;
            token = user.token;
            isOnline = user.isOnline;
        }

        /// <summary>
        /// 注销：回到游客，不再保存用户，下次启动仍是游客
        /// </summary>
        public void LogOut()
        {
            // The token is reset to an empty string rather than null, unlike Email and Password,
            // and the saved user record is deleted afterwards.
            Email = null;
            Password = null;
            token = "";
            isOnline = false;
            ConfigHelper.DeleteUserLog();
        }
    }
}
