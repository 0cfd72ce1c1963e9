/*
 * Builds the data folder paths under the roaming application data folder and finds image files by
 * node id. Each folder path ends with a separator, so callers append file names directly.
 * GetRootFolder creates its folder on every call, and the parameterless GetUserFolder also creates
 * the account's folder. The overload that takes an account only builds the path.
 */
using System;
using System.IO;

namespace Business
{
    public static class LocalConfigHelper
    {
        /// <summary>
        /// 数据目录（游客的本地库与user.ini、保存的登录、图片所在），以分隔符结尾；与程序的Application.UserAppDataPath相同
        /// </summary>
        public static string GetRootFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MindNetAPP", "MindNet", "1.0.0.0") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// 账户的数据目录（本地库与账户的user.ini所在），以分隔符结尾：游客（无账户）为GetRootFolder()，账户为其下以邮箱为名的目录
        /// </summary>
        public static string GetUserFolder(string account)
        {
            // A null or empty account maps to the root folder itself; an account "x" gives the
            // root followed by "x" and a separator.
            return string.IsNullOrEmpty(account) ? GetRootFolder() : GetRootFolder() + account + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// 当前账户（ORMDataManager.UserAccount）的数据目录，没有时建立
        /// </summary>
        public static string GetUserFolder()
        {
            string folder = GetUserFolder(BusinessModel.Sync.ORMDataManager.GetInstance().UserAccount);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// 图片节点的本地图片文件，没有时返回""
        /// </summary>
        public static string GetImageNodeResFile(string id)
        {
            // Images sit in the root folder's Images subfolder, shared by all accounts rather than
            // kept per account.
            string folder = GetRootFolder() + "Images";
            if (!Directory.Exists(folder))
            {
                return "";
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                // The match is on the file name without its extension and is case-sensitive, so id
                // "n1" finds "n1.png". The first match in enumeration order wins.
                if (Path.GetFileNameWithoutExtension(file).Equals(id))
                {
                    return file;
                }
            }
            return "";
        }
    }
}
