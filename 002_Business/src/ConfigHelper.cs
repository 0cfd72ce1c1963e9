/*
 * Stores settings as key=value lines in user.ini. Most keys live in the current account's folder,
 * while the saved login lives under the root folder. Every read and write takes one shared lock
 * and rereads the whole file, so values are never cached between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Business.Enum;
using Newtonsoft.Json;

namespace Business
{
    /// <summary>
    /// 当前账户数据目录下user.ini中的本地设置，每行一项"键=值"；保存的登录在数据目录的user.ini中，启动时从那里读取
    /// </summary>
    public static class ConfigHelper
    {
        private static readonly object fileLock = new object();

        private static string IniFile => LocalConfigHelper.GetUserFolder() + "user.ini";

        private static string LogFile => LocalConfigHelper.GetRootFolder() + "user.ini";

        private static string Read(string key, string file = null)
        {
            lock (fileLock)
            {
                // A missing file or key gives null. Matching on the key plus '=' keeps
                // PageScrollPos_a from matching PageScrollPos_ab, and the value is everything
                // after that first '=', so it may itself contain '='.
                file = file ?? IniFile;
                if (!File.Exists(file))
                {
                    return null;
                }
                var line = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith(key + "="));
                return line?.Substring(key.Length + 1);
            }
        }

        private static void Write(string key, string value, string file = null)
        {
            lock (fileLock)
            {
                file = file ?? IniFile;
                // Every old line for the key is dropped and the new one is appended at the end. A
                // rewritten key therefore moves to the end, and a missing file is created.
                var lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => !l.StartsWith(key + "=")).ToList() : new List<string>();
                lines.Add(key + "=" + value);
                File.WriteAllLines(file, lines);
            }
        }

        public static string GetUserLog()
        {
            return Read("UserLog", LogFile);
        }

        /// <summary>
        /// 保存当前用户
        /// </summary>
        public static void UpdateUserLog()
        {
            Write("UserLog", JsonConvert.SerializeObject(User.Instance), LogFile);
        }

        /// <summary>
        /// 删除保存的用户：下次启动不再登录
        /// </summary>
        public static void DeleteUserLog()
        {
            // An empty value is written, so GetUserLog then returns an empty string rather than
            // null.
            Write("UserLog", "", LogFile);
        }

        public static string GetSchoolInfo()
        {
            return Read("SchoolInfo");
        }

        /// <summary>
        /// 保存服务器给出的学生信息（SchoolInfoModel的JSON）
        /// </summary>
        public static void UpdateSchoolInfo(string schoolInfo)
        {
            Write("SchoolInfo", schoolInfo);
        }

        /// <summary>
        /// 公式模式，未保存过时为开启（编辑器的默认值）
        /// </summary>
        public static bool GetFormulaMode()
        {
            // Only the exact text "False", which is what bool.ToString writes, turns the mode off.
            // A missing key reads as null and gives true.
            return Read("FormulaMode") != bool.FalseString;
        }

        public static void UpdateFormulaMode(bool formulaMode)
        {
            Write("FormulaMode", formulaMode.ToString());
        }

        public static FileSortType GetFileSortType()
        {
            // A missing or unparsable value falls back to ModifyTime.
            return System.Enum.TryParse(Read("FileSortType"), out FileSortType type) ? type : FileSortType.ModifyTime;
        }

        /// <summary>
        /// 记录导图页面的滚动位置
        /// </summary>
        public static void UpdatePageScrollPos(string mapId, int horizontalOffset, int verticalOffset)
        {
            Write("PageScrollPos_" + mapId, horizontalOffset + "," + verticalOffset);
        }

        /// <summary>
        /// 记录的导图页面滚动位置，没有记录时为(0,0)
        /// </summary>
        public static System.Windows.Point GetPageScrollPos(string mapId)
        {
            var pos = Read("PageScrollPos_" + mapId)?.Split(',');
            // A stored value of "120,340" gives Point(120, 340).
            return pos == null ? new System.Windows.Point(0, 0) : new System.Windows.Point(int.Parse(pos[0]), int.Parse(pos[1]));
        }
    }
}
