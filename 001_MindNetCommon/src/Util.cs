/*
 * Collects static helpers that other parts of the mind-mapping app call one at a time; they share
 * no state apart from the current user in User.Instance and UserAccount.Account, and one ToolTip
 * for every control's tip. One group works
 * on Windows Forms controls, fonts and image sizes, and encodes bitmaps to JPEG. Another builds
 * paths under the per-user application data folder for image-node resources. A third restores the
 * saved user from ConfigHelper and then checks or renews the login. That login path runs
 * GetUserInfo, then either a token check or a fresh login, and writes the result back through
 * ConfigHelper. ZipPath and VersionInfo hold small values for other code to read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Business;
using Business.Enum;
using Business.JsonData;
using Business.Model;
using System.Configuration;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace MindNetCommon
{
    public class Util
    {
        private static readonly string RefImageNodeResFolderName = "Images";

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        private const int HTCAPTION = 0x0002;

        private static ToolTip toolTip;

        /// <summary>
        /// Releasing the mouse capture first lets the system take over the drag; OR-ing SC_MOVE
        /// with HTCAPTION makes Windows move the window as if its title bar were being dragged, so
        /// a borderless form can be moved from any area that calls this on mouse-down.
        /// </summary>
        public static void DragForm(IntPtr handle)
        {
            ReleaseCapture();
            SendMessage(handle, WM_SYSCOMMAND, SC_MOVE
                | HTCAPTION, 0);
        }

        public static void AddToolTip(Control target, string text)
        {
            // One ToolTip, made on the first call, serves every control, and InitialDelay of
            // 100 ms makes the text show almost at once.
            if (toolTip == null)
            {
                toolTip = new ToolTip
                {
                    InitialDelay = 100
                };
            }
            toolTip.SetToolTip(target, text);
        }

        public static GraphicsPath GetRoundRectanglePath(Rectangle rect, int radius)
        {
            var x = rect.X;
            var y = rect.Y;
            var width = rect.Width;
            var height = rect.Height;
            // AddArc takes the size of the arc's bounding box, so the radius is doubled into a
            // diameter, which is then clamped to the height and width. Example: a 100x40 rectangle
            // with radius 30 gives diameter 60, clamped to 40, so the short ends become full
            // semicircles.
            radius <<= 1;
            var path = new GraphicsPath();
            if (radius > 0)
            {
                if (radius > height)
                    radius = height;
                if (radius > width)
                    radius = width;
                // The arcs run clockwise from the top-left corner, and CloseFigure draws the
                // straight edges between them; a radius of zero or less falls through to a plain
                // rectangle.
                path.AddArc(x, y, radius, radius, 180, 90);
                path.AddArc(x + width - radius, y, radius, radius, 270, 90);
                path.AddArc(x + width - radius, y + height - radius, radius, radius, 0, 90);
                path.AddArc(x, y + height - radius, radius, radius, 90, 90);
                path.CloseFigure();
            }
            else
            {
                path.AddRectangle(rect);
            }
            return path;
        }



        public static MenuItem CreateMenuItem(string name, EventHandler e)
        {
            var menuItem = new MenuItem(name);
            menuItem.Click += e;
            return menuItem;
        }

        public static List<string> GetSystemFontNames()
        {
            var fontsList = new List<string>();
            var installedFonts = new System.Drawing.Text.InstalledFontCollection();
            // Families are returned in the collection's order, and nameless entries are skipped.
            foreach (FontFamily fontFamily in installedFonts.Families)
            {
                if (!String.IsNullOrEmpty(fontFamily.Name))
                {
                    fontsList.Add(fontFamily.Name);
                }
            }
            return fontsList;
        }

        public static string FontStyleToStr(FontStyle style)
        {
            var ret = "";
            // Only these six exact values are mapped; any other flag combination, such as Bold
            // with Underline, returns an empty string.
            switch (style)
            {
                case FontStyle.Bold:
                    ret = "Bold";
                    break;
                case FontStyle.Italic:
                    ret = "Italic";
                    break;
                case FontStyle.Regular:
                    ret = "Regular";
                    break;
                case FontStyle.Strikeout:
                    ret = "Strikeout";
                    break;
                case FontStyle.Underline:
                    ret = "Underline";
                    break;
                case FontStyle.Italic | FontStyle.Bold:
                    ret = "Bold-Italic";
                    break;
            }

            return ret;
        }

        public static FontStyle StringToFontStyle(string Str)
        {
            // Mirrors FontStyleToStr for the same six names. The match is case-sensitive, and any
            // unknown or null string falls back to Regular.
            switch (Str)
            {
                case "Regular":
                    return FontStyle.Regular;
                case "Italic":
                    return FontStyle.Italic;

                case "Bold":
                    return FontStyle.Bold;

                case "Strikeout":
                    return FontStyle.Strikeout;

                case "Underline":
                    return FontStyle.Underline;

                case "Bold-Italic":
                    return FontStyle.Italic | FontStyle.Bold;

            }
            return FontStyle.Regular;
        }

        /// <summary>
        /// Each overload builds a new Font that changes one attribute and copies the other two from
        /// orFont.
        /// </summary>
        public static Font CreateNewFont(Font orFont, String fontFamilyName)
        {
            return new Font(fontFamilyName, orFont.Size, orFont.Style);
        }


        public static Font CreateNewFont(Font orFont, int fontSize)
        {
            // The size is passed as a whole number, so a fractional size on the source font is
            // lost.
            return new Font(orFont.FontFamily.Name, fontSize, orFont.Style);
        }

        public static Font CreateNewFont(Font orFont, FontStyle fontStyle)
        {
            return new Font(orFont.FontFamily.Name, orFont.Size, fontStyle);
        }

        /// <summary>
        /// Each ShouldChangeFont overload returns true when the requested value differs from
        /// orFont, so callers can skip building a new Font through the matching CreateNewFont.
        /// </summary>
        public static bool ShouldChangeFont(Font orFont, String fontFamilyName)
        {
            // The family name comparison is ordinal and case-sensitive.
            if (orFont.FontFamily.Name.Equals(fontFamilyName))
            {
                return false;
            }

            return true;
        }

        public static bool ShouldChangeFont(Font orFont, int fontSize)
        {
            // The font size is truncated before comparing, so a 10.5 font against a requested 10
            // counts as unchanged.
            if ((int)orFont.Size == fontSize)
            {
                return false;
            }
            return true;
        }

        public static bool ShouldChangeFont(Font orFont, FontStyle fontStyle)
        {
            if (orFont.Style.Equals(fontStyle))
            {
                return false;
            }
            return true;
        }


        public static MMTextAlignment GetNodeModelAligment(HorizontalAlignment textBoxAlignMent)
        {

            switch (textBoxAlignMent)
            {
                case HorizontalAlignment.Left:
                    return MMTextAlignment.Left;

                case HorizontalAlignment.Center:
                    return MMTextAlignment.Center;

                case HorizontalAlignment.Right:
                    return MMTextAlignment.Right;

            }
            // Any value outside the three listed alignments maps to Center.
            return MMTextAlignment.Center;
        }

        /// <summary>
        /// 按原始图片宽高比例算出适合指定的框的图片大小，防止图片失真
        /// </summary>
        public static Size AdjustImageSize(int orgWidth, int orgHeight, int spcWidth, int spcHeight)
        {
            Size ret = Size.Empty;
            // Images that already fit inside the box keep their original size and are never scaled
            // up.
            if (orgWidth <= spcWidth && orgHeight <= spcHeight)
            {
                ret = new Size(orgWidth, orgHeight);
            }
            else
            {
                var ratiox = (double)orgWidth / spcWidth;
                var ratioy = (double)orgHeight / spcHeight;
                var nw = 0;
                var nh = 0;
                // The side that overflows more, in proportion, is pinned to the box and the other
                // side is scaled by the same ratio. Example: 800x400 into 200x200 gives ratiox 4
                // and ratioy 2, so the result is 200 by round(400/4) = 100.
                if (ratiox > ratioy)
                {
                    nw = spcWidth;
                    nh = (int)(ratiox >= 1 ? Math.Round(orgHeight / ratiox) : Math.Round(orgHeight * ratiox));
                }
                else if (ratiox < ratioy)
                {
                    nh = spcHeight;
                    nw = (int)(ratioy >= 1 ? Math.Round(orgWidth / ratioy) : Math.Round(orgWidth * ratioy));
                }
                else
                {
                    // Equal ratios mean the aspect ratio matches the box, so the image takes the
                    // whole box; for example, 400x400 into 200x200 becomes 200x200.
                    nw = spcWidth;
                    nh = spcHeight;
                }
                ret = new Size(nw, nh);
            }
            return ret;
        }


        /// <summary>
        /// 检查文件是否存在，如果文件不存在则创建文件
        /// </summary>
        private static string CheckUserFile()
        {
            string userFile = "";
            var Email = User.Instance.Email;

            // An empty email or "guest" uses the shared UserIni setting; any other email gets a
            // user.ini inside a folder named after that email under RootPath.
            if (string.IsNullOrEmpty(Email) || Email == "guest")
            {
                userFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + ConfigurationManager.AppSettings["UserIni"];
            }
            else
            {
                userFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + ConfigurationManager.AppSettings["RootPath"] + Email + "\\user.ini";
            }

            string RootDir = Directory.GetParent(userFile).FullName;
            if (Directory.Exists(RootDir) == false)
                Directory.CreateDirectory(RootDir);


            if (File.Exists(userFile) == false)
            {
                // File.Create returns an open stream, and disposing it at once releases the handle
                // so the empty file can be opened again right away.
                File.Create(userFile).Dispose();
            }
            return userFile;
        }

        public static string GetImageNodeResFile(string id)
        {
            string folder = Application.UserAppDataPath + "\\" + RefImageNodeResFolderName;
            if (Directory.Exists(folder) == false)
                return "";

            // Files are matched by name without extension, with a case-sensitive comparison, and
            // the first match wins. An empty string means either that the folder is missing or
            // that no file matched.
            string[] Files = Directory.GetFiles(folder);
            foreach (string file in Files)
            {
                string tmpId = Path.GetFileNameWithoutExtension(file);
                if (tmpId.Equals(id))
                {
                    return file;
                }
            }
            return "";
        }

        public static string CreateImageResPath(string id)
        {
            string folder = Application.UserAppDataPath + "\\" + RefImageNodeResFolderName;
            // The name always gets a .png extension. The folder is created if needed, but the file
            // itself is not created.
            string fileName = id + ".png";

            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            var path = folder + "\\" + fileName;
            return path;
        }

        //每次进入用户先进行一次登录或者检查登录状态，成功则登录否则不可以登录
        public static void UserLog()
        {
            // GetUserInfo runs before the try block, and a null user means no login is attempted.
            // A stored token takes the token-check path; without one, the full login path is used.
            var NowUser = GetUserInfo();
            try
            {
                if (NowUser != null)
                {
                    if (string.IsNullOrEmpty(NowUser.token) == false)
                    {
                        CheckLogState();
                    }
                    else
                    {
                        LoginUserByInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is published to the event aggregator for display and then thrown again
                // to the caller.
                var Msg = new TrackedMessage("", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(Msg);
                throw ex;
            }
        }

        //检查登录状态
        private static void CheckLogState()
        {
            try
            {

                //登录检查
                string Result = "";
                // Result is filled through the ref parameter, and only the exact string "200"
                // counts as success.
                ServerSessionUtil.UserTokenLogin(ref Result);

                if (Result == "200")
                {
                    User.Instance.isOnline = true;
                }
                else
                {
                    // On any other result, the token is cleared so that the next UserLog call
                    // takes the LoginUserByInfo path.
                    User.Instance.token = "";
                    User.Instance.isOnline = false;
                }
                //更新用户信息
                ConfigHelper.UpdateUserLog();
            }
            catch (Exception ex)
            {
                var Msg = new TrackedMessage("检查登录状态时出错！", MessageType.Exception, ex);
                // Errors are only published and not rethrown, so UserLog carries on as if the
                // check had finished.
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(Msg);
            }
        }

        //使用用户信息进行登录
        private static void LoginUserByInfo()
        {
            try
            {
                //登录
                string Result = "";
                ServerSessionUtil.UserLogIn(ref Result);

                // Works like CheckLogState but calls UserLogIn instead: any result other than
                // "200" clears the token and marks the user offline.
                if (Result == "200")
                {
                    User.Instance.isOnline = true;
                }
                else
                {
                    User.Instance.token = "";
                    User.Instance.isOnline = false;
                }
                //更新用户信息
                ConfigHelper.UpdateUserLog();
            }
            catch (Exception ex)
            {
                var Msg = new TrackedMessage("用户账户密码登录时出错！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(Msg);
            }
        }


        public static User GetUserInfo()//不进行登录操作，只获取信息
        {
            var userLog = ConfigHelper.GetUserLog();
            // With no stored log, the method returns null early and leaves UserAccount.Account
            // unchanged.
            if (string.IsNullOrEmpty(userLog))
            {
                return null;
            }
            var settings = new JsonSerializerSettings();
            User user = null;
            try
            {
                // Deserialization errors are swallowed, so a corrupt log yields a null user. If
                // GetUserFromFile throws after a successful parse, the parsed user is still
                // returned.
                user = JsonConvert.DeserializeObject<User>(userLog, settings);
                User.Instance.GetUserFromFile(user);
            }
            catch (Exception)
            {}


            if (user != null && string.IsNullOrEmpty(user.Email) == false)
            {
                // UserAccount.Account holds the stored email, or "guest" when the user could not
                // be read or has no email.
                UserAccount.Account = user.Email;
            }
            else
            {
                UserAccount.Account = "guest";
            }

            return user;
        }

        /// <summary>
        /// 拷贝游客文件到账户目录
        /// </summary>
        public static bool GuestFileCopyTo(string destination)
        {
            string RootPath = LocalConfigHelper.GetRootFolder();
            string[] fileNames = { "formuladata.sqlite", "formulaKeyboardData_3.sqlite", "recycleData.sqlite", "tempData.sqlite", "userdata.sqlite", "user.ini" };

            var source = RootPath;
            var target = destination;

            // A missing guest folder counts as success because there is nothing to copy.
            if (Directory.Exists(source) == false)
            {
                return true;
            }
            if (Directory.Exists(target) == false)
            {
                Directory.CreateDirectory(target);
            }

            try
            {
                foreach (string fileName in fileNames)
                {
                    // Paths are joined by plain concatenation, so both the root folder and
                    // destination must already end with a separator.
                    string s = source + fileName;
                    string t = target + fileName;
                    if (File.Exists(s))
                    {
                        FileInfo fi = new FileInfo(s);
                        // Existing files in the target are overwritten. Files missing from the
                        // guest folder are skipped.
                        fi.CopyTo(t, true);
                    }

                }
                return true;
            }
            catch (Exception)
            {
                // ignored
                return false;
            }
        }




        public static bool CopyDirectory(string source, string destination, bool overwrite)
        {
            bool retBool = true;
            try
            {
                // A trailing backslash is added so that file and folder names can be appended
                // directly.
                source = source.EndsWith(@"\") ? source : source + @"\";
                destination = destination.EndsWith(@"\") ? destination : destination + @"\";
                // A missing source folder copies nothing and still returns true.
                if (Directory.Exists(source))
                {
                    if (Directory.Exists(destination) == false) Directory.CreateDirectory(destination);
                    foreach (var files in Directory.GetFiles(source))
                    {
                        FileInfo fileInfo = new FileInfo(files);
                        fileInfo.CopyTo(destination + fileInfo.Name, overwrite);
                    }
                    foreach (var dirs in Directory.GetDirectories(source))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(dirs);
                        // The copy recurses into each subfolder. A failed subfolder marks the
                        // result false but the remaining folders are still copied.
                        if (!CopyDirectory(dirs, destination + directoryInfo.Name, overwrite))
                            retBool = false;
                    }
                }
            }
            catch (Exception)
            {
				// An exception at this level stops the copying of this folder only; the caller
				// still gets false.
				retBool = false;
            }
            return retBool;
        }

        public static SchoolInfoModel GetSchoolInfo()
        {
            var str = ConfigHelper.GetSchoolInfo();
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            // Returns null when nothing is stored; a malformed string throws from
            // DeserializeObject.
            return JsonConvert.DeserializeObject<SchoolInfoModel>(str);
        }

        public static bool FloatEqual(float v1, float v2)
        {
            // Uses an absolute tolerance: 1.0005 and 1.0 count as equal, 1.002 and 1.0 do not.
            var eps = 0.001f;
            if (Math.Abs(v1 - v2) <= eps)
                return true;
            return false;
        }

        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;

            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                // Returns the first encoder whose MIME type matches exactly, or null if none does.
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
        /// <summary>		
        /// 按指定质量压缩为JPEG图片		
        /// </summary>		
        private static void Compress(System.Drawing.Bitmap oriBitmap, Stream destStream, long
            level)
        {
            // Encoding runs on a new Bitmap copied from oriBitmap rather than on the caller's
            // bitmap, and the copy is disposed after saving.
            System.Drawing.Bitmap sourceBitmap = new System.Drawing.Bitmap(oriBitmap);
            ImageCodecInfo myImageCodecInfo;
            System.Drawing.Imaging.Encoder myEncoder;
            EncoderParameter myEncoderParameter;
            EncoderParameters myEncoderParameters;
            myImageCodecInfo = GetEncoderInfo("image/jpeg");
            myEncoder = System.Drawing.Imaging.Encoder.Quality;
            myEncoderParameters = new EncoderParameters(1);
            // level is the GDI+ JPEG quality value, where 0 gives the strongest compression and
            // 100 the best quality.
            myEncoderParameter = new EncoderParameter(myEncoder, level);
            myEncoderParameters.Param[0] = myEncoderParameter;
            sourceBitmap.Save(destStream, myImageCodecInfo, myEncoderParameters);
            sourceBitmap.Dispose();
        }

        public static void Compress(Bitmap srcBitMap, string destFile, long level)
        {
            // FileMode.Create replaces any existing file at destFile.
            Stream s = new FileStream(destFile, FileMode.Create);
            Compress(srcBitMap, s, level);
            s.Close();
        }

    }

    public class ZipPath
    {
        /// <summary>
        /// filePath is a single static value shared by every caller.
        /// </summary>
        public static string filePath;

        public static string tempFilePath
        {
            // The path is built again on each read and the folder is not created here.
            get { return Application.UserAppDataPath + @"\temp"; }
        }
    }

    /// <summary>
    /// Holds version details as plain settable properties with no validation.
    /// </summary>
    public class VersionInfo
    {
        public string version { get; set; }
        public string content { get; set; }
        public bool forceUpdate { get; set; }
        public string downloadUrl { get; set; }
    }
}
