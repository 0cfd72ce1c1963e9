/*
 * Wraps the cloud server's HTTP API. Each public call builds a JSON POST through Create, reads the
 * whole reply through Read and parses it as a JSON object. It then pulls out the state, token or
 * data. Session-style calls store a returned token on the shared User.Instance. Create adds that
 * token and the stored email to every body that lacks its own, so calls made after a successful
 * login carry that token. Download-style calls report progress through callbacks and give the
 * caller the live HttpWebRequest through a ref argument.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.JsonData;
using DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Business.ICloud
{
    /// <summary>
    /// Client of the cloud server: JSON over HttpWebRequest, POST &lt;base&gt;api/&lt;call&gt;, base address from
    /// appSettings "CloudServerUrl". Credentials come from User.Instance; a reply's state "200" is success;
    /// a failed transport throws an exception whose Message is "500".
    /// </summary>
    public class ServerHelp
    {
        /// <summary>
        /// The delegate is called with progress below 100, null data and state "200" while bytes
        /// arrive, and then once with 100, the parsed model and the reply's real state.
        /// </summary>
        public delegate void DataDownloadCallBack(double progress, DownloadModel downloadModel, DataRequestResult dataRequestResult);

        /// <summary>
        /// Images follow the same pattern: null bytes and "200" during the read, then 100 with the
        /// full buffer.
        /// </summary>
        public delegate void ImageDownloadCallBack(double progress, byte[] buffer, string state);

        /// <summary>
        /// The setting is read on each request; without the key a local default address is used.
        /// </summary>
        private static string BaseUrl => ConfigurationManager.AppSettings["CloudServerUrl"] ?? "http://127.0.0.1:8686/";

        #region --账户--
        /// <summary>
        /// Each login-style call sets state from the reply and returns the reply's token, which is
        /// null if there is none. User.Instance.token is replaced only when the state is "200" and
        /// a token came back.
        /// </summary>
        public string UserRegister(ref string state) => Session("register", new { password = User.Instance.Password }, ref state);

        public string UserLogIn(ref string state) => Session("login", new { password = User.Instance.Password }, ref state);

        public string ShareAccountLogIn(ref string state) => Session("sharelogin", new { password = User.Instance.Password }, ref state);

        /// <summary>
        /// Token logins send no args, so the body holds only the stored email and token that Create
        /// adds.
        /// </summary>
        public void UserTokenLogin(ref string state) => Session("tokenlogin", null, ref state);

        public void SharedTokenLogin(ref string state) => Session("sharetokenlogin", null, ref state);

        /// <summary>
        /// Both passwords are sent, so oldPassword must be set on User.Instance before the call.
        /// </summary>
        public string ChangePassword(ref string state) =>
            Session("changepassword", new { oldPassword = User.Instance.oldPassword, password = User.Instance.Password }, ref state);

        public string ResetPassword(ref string state) => Session("resetpassword", new { password = User.Instance.Password }, ref state);

        /// <summary>
        /// Only the state string is returned, with no ref state; a reply without a state gives
        /// null.
        /// </summary>
        public string GetVerifyCode(string email, int codeType) => (string)Post("verifycode", new { email, codeType })["state"];

        public string CheckVerifyCode(string email, string verifyCode, ref string state) =>
            Session("checkverifycode", new { email, code = verifyCode }, ref state);

        public SchoolInfoModel GetSchoolInfo(ref string state) => Data<SchoolInfoModel>("schoolinfo", null, ref state);

        public string GetSpecialWebUrl(ref string state) => Data<string>("weburl", null, ref state);
        #endregion

        #region --云端数据--
        public List<Project> RequestProjectList(ref string state) => Data<List<Project>>("projects", null, ref state);

        /// <summary>
        /// The given user's email and token are sent, and because they are named explicitly Create
        /// does not replace them with User.Instance's values. The state is copied from the parsed
        /// object.
        /// </summary>
        public WorkspaceDelInfo RequestWorkspaceDelRecords(User user, ref string state)
        {
            var info = Post("delrecords", new { email = user.Email, token = user.token }).ToObject<WorkspaceDelInfo>();
            state = info.state;
            return info;
        }

        public CloudDataInfo RequestDataInfoList(User user, List<string> workspaceIds, out DataRequestResult dataRequestResult)
        {
            var reply = Post("datainfo", new { email = user.Email, token = user.token, ids = workspaceIds });
            // The result's state, user id and email come from the same reply that is then mapped
            // to CloudDataInfo.
            dataRequestResult = Result(reply);
            return reply.ToObject<CloudDataInfo>();
        }

        public List<CloudRecycleItem> RequestCloudRecycleList(ref string state) => Data<List<CloudRecycleItem>>("recyclelist", null, ref state);

        /// <summary>
        /// Only the file identifiers are sent; the projection is enumerated when Create serializes
        /// the args.
        /// </summary>
        public void DownloadCloudFile(List<FileList> fileLists, ref HttpWebRequest httpWebRequest, DataDownloadCallBack callBack) =>
            Download("files", new { ids = fileLists.Select(f => f.identifier) }, ref httpWebRequest, callBack);

        public void DownloadCloudRecycleFile(List<string> ids, ref HttpWebRequest httpWebRequest, DataDownloadCallBack callBack) =>
            Download("recyclefiles", new { ids }, ref httpWebRequest, callBack);

        /// <summary>
        /// This blocking variant maps the whole reply to DownloadModel and copies its state out,
        /// with no progress reporting.
        /// </summary>
        public DownloadModel RequestProjectData(List<Project> projects, ref string state)
        {
            var downloadModel = Post("projectdata", new { ids = projects.Select(p => p.identifier) }).ToObject<DownloadModel>();
            state = downloadModel.state;
            return downloadModel;
        }

        public void RequestProjectData(List<Project> projects, DataDownloadCallBack callBack)
        {
            // The request created inside Download is discarded, because this overload offers no
            // handle to it.
            HttpWebRequest httpWebRequest = null;
            Download("projectdata", new { ids = projects.Select(p => p.identifier) }, ref httpWebRequest, callBack);
        }

        public Dictionary<string, List<CloudImageURI>> RequestImageURIs(List<MapModel> mapModels, ref HttpWebRequest httpWebRequest,
            out DataRequestResult dataRequestResult)
        {
            // The request reaches the caller's ref variable as soon as its body is sent, before
            // the blocking read.
            httpWebRequest = Create("imageuris", new { ids = mapModels.Select(m => m.Identifier) });
            var reply = JObject.Parse(Encoding.UTF8.GetString(Read(httpWebRequest, null)));
            dataRequestResult = Result(reply);
            // A reply with no data yields an empty dictionary rather than null; the keys are
            // whatever the server's JSON uses.
            return reply["data"]?.ToObject<Dictionary<string, List<CloudImageURI>>>() ?? new Dictionary<string, List<CloudImageURI>>();
        }

        /// <summary>整体上传: the whole local store replaces the user's cloud data.</summary>
        public bool UploadProjectData(ref string state)
        {
            // Everything is read from the Local store: all workspaces, every map under each
            // workspace and every node of those maps, flattened into three lists.
            var spaces = new WorkSpaceRepository(DatabaseType.Local).GetAll().ToList();
            var mapRepository = new MapRepository(DatabaseType.Local);
            var nodeRepository = new NodeRepository(DatabaseType.Local);
            var maps = spaces.SelectMany(mapRepository.GetAllChildrenMapModels).ToList();
            var nodes = maps.SelectMany(m => nodeRepository.GetNodeModelsByMap(m)).ToList();
            var images = ImageRecords(nodes);
            // Images go first, and an image state other than "200" returns false before the
            // project post, leaving state set to that image state. With no images, state comes
            // only from the project post.
            if (images.Any() && (state = UploadImageData(User.Instance, images)) != "200")
                return false;
            // The three lists are converted to entity rows and posted in one body.
            state = (string)Post("uploadproject", new { tworkspaces = spaces.ToEntityList(), tfiles = maps.ToEntityList(), tnodes = nodes.ToEntityList() })["state"];
            return state == "200";
        }

        /// <summary>
        /// The local image files of the image nodes that have one; as in the incremental upload, a file over
        /// ImageMaxSize (MB) is first compressed and written back.
        /// </summary>
        internal static List<ImageRecord> ImageRecords(IEnumerable<NodeModel> nodes) =>
            nodes.Where(n => n.NodeType == MMNodeType.Image)
                .Select(n => new ImageRecord { identifier = n.Identifier, imagePath = LocalConfigHelper.GetImageNodeResFile(n.Identifier) })
                .Where(r => !string.IsNullOrEmpty(r.imagePath)).Select(Compressed).ToList();

        /// <summary>
        /// The threshold is OneMB times the ImageMaxSize setting. For example, a setting of 2
        /// leaves files up to 2 MB unchanged and overwrites any larger file on disk with the
        /// compressed bytes. A missing setting converts to 0, so every non-empty file is
        /// compressed.
        /// </summary>
        private static ImageRecord Compressed(ImageRecord record)
        {
            var bytes = File.ReadAllBytes(record.imagePath);
            if (bytes.Length > NodeRepository.OneMB * Convert.ToInt32(ConfigurationManager.AppSettings["ImageMaxSize"]))
                File.WriteAllBytes(record.imagePath, NodeRepository.CompressBytesToLessThanOneMB(bytes));
            // The same record is returned; only the file on disk may have changed, so the later
            // upload reads the compressed bytes.
            return record;
        }

        /// <summary>
        /// Deletes in the cloud exactly what the local deletions name: the workspaces (to the cloud recycle bin) and
        /// the maps with their nodes, the maps of the workspaces in DeleteMapBySpaceIDs, the nodes, and the nodes of the
        /// maps in DeleteNodeByMapIDs.
        /// </summary>
        public bool DeleteData(List<DataInfo> deletions) => (string)Post("delete", new
        {
            workspaces = deletions.SelectMany(p => p.WorkSpaceModels).Select(p => p.identifier),
            spaceMaps = deletions.SelectMany(p => p.DeleteMapBySpaceIDs),
            maps = deletions.SelectMany(p => p.MapModels).Select(p => p.Identifier),
            mapNodes = deletions.SelectMany(p => p.DeleteNodeByMapIDs),
            nodes = deletions.SelectMany(p => p.NodeModels).Select(p => p.Identifier)
        })["state"] == "200";

        /// <summary>增量上传: the images first, then workspaces, maps (each with all its nodes) and nodes.</summary>
        public void UploadFileData(User user, UploadDataInfo uploadDataInfo, out DataUploadResult dataUploadResult)
        {
            // The result stays as constructed unless the data post replies "200".
            dataUploadResult = new DataUploadResult();
            // A failed image upload returns before any data is posted.
            if (uploadDataInfo.ImageRecords.Any() && UploadImageData(user, uploadDataInfo.ImageRecords) != "200")
                return;
            var reply = Post("upload", new { email = user.Email, token = user.token, tworkspaces = uploadDataInfo.ServerSpaceModels,
                tfiles = uploadDataInfo.ServerMapModels, tnodes = uploadDataInfo.ServerNodeModels });
            if ((string)reply["state"] == "200")
            {
                dataUploadResult.UploadTime = (string)reply["uploadTime"];
                dataUploadResult.UserEmail = (string)reply["email"];
                dataUploadResult.UserId = (string)reply["userId"];
            }
        }

        /// <summary>
        /// Each image is sent with its identifier, its extension including the dot, and its bytes,
        /// which Json.NET writes as a base64 string.
        /// </summary>
        public string UploadImageData(User user, List<ImageRecord> imageRecords) =>
            (string)Post("uploadimages", new { email = user.Email, token = user.token, images = imageRecords.Select(r =>
                new { r.identifier, extension = Path.GetExtension(r.imagePath), data = File.ReadAllBytes(r.imagePath) }) })["state"];

        /// <summary>Downloads an image by the URL the server handed out and writes it to localPath.</summary>
        public byte[] DownloadImage(string url, string localPath)
        {
            // This is a plain GET to a server-issued URL with no body, so Create's email and token
            // are not added; any existing file at localPath is overwritten.
            var buffer = Read((HttpWebRequest)WebRequest.Create(url), null);
            File.WriteAllBytes(localPath, buffer);
            return buffer;
        }

        public void DownloadImage(string url, ref HttpWebRequest httpWebRequest, ImageDownloadCallBack callBack)
        {
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            // Progress calls pass null bytes, and the final call delivers the whole buffer at 100;
            // a failed read throws before that final callback.
            var buffer = Read(httpWebRequest, progress => callBack(progress, null, "200"));
            callBack(100, buffer, "200");
        }
        #endregion

        #region --其他--
        /// <summary>The reply as it comes: { state, edition, content, force, url }.</summary>
        public string GetServerVersion(string channel) => Encoding.UTF8.GetString(Read(Create("version", new { channel }), null));

        /// <summary>
        /// All nine values are sent as named fields, plus the stored email and token, and only the
        /// reply's state is returned.
        /// </summary>
        public string SendFeedBack2Server(string feedBack, string contactInfo, string productName, string appName, string platform,
            string deviceId, string appVersion, string region, string language) =>
            (string)Post("feedback", new { feedBack, contactInfo, productName, appName, platform, deviceId, appVersion, region, language })["state"];

        public string TeacherLogin(ref string state) => Session("teacherlogin", new { password = User.Instance.Password }, ref state);

        /// <summary>
        /// No args are sent, so only the stored credentials identify the caller.
        /// </summary>
        public string KnowledgeSnycRightVerify() => (string)Post("knowledgeright", null)["state"];

        public List<SchoolInfo> GetStudentList(ref string state) => Data<List<SchoolInfo>>("students", null, ref state);

        /// <summary>
        /// The explicit token argument replaces the stored one in the body. The call returns null
        /// when the reply has no data, and otherwise converts the server nodes to local node
        /// models.
        /// </summary>
        public List<NodeModel> DownloadStudentTfile(string token, string studentId, string mapId, ref string state) =>
            Data<List<ServerNodeModel>>("studentmap", new { token, studentId, mapId }, ref state)?.ToModelList();
        #endregion

        /// <summary>Calls that answer with a session token store it on User.Instance when they succeed.</summary>
        private string Session(string api, object args, ref string state)
        {
            var reply = Post(api, args);
            state = (string)reply["state"];
            var token = (string)reply["token"];
            // A failed call or a reply without a token leaves the stored token untouched, but the
            // return value is still whatever token the reply held.
            if (state == "200" && token != null)
                User.Instance.token = token;
            return token;
        }

        private T Data<T>(string api, object args, ref string state)
        {
            var reply = Post(api, args);
            state = (string)reply["state"];
            // A missing data field gives default(T), which is null for the list and class types
            // used here.
            return reply["data"] == null ? default(T) : reply["data"].ToObject<T>();
        }

        /// <summary>
        /// Fields missing from the reply come back as null strings.
        /// </summary>
        private static DataRequestResult Result(JObject reply) =>
            new DataRequestResult { State = (string)reply["state"], UserId = (string)reply["userId"], UserEmail = (string)reply["email"] };

        private void Download(string api, object args, ref HttpWebRequest httpWebRequest, DataDownloadCallBack callBack)
        {
            // The request is stored in the caller's ref variable before reading, so it can be
            // reached while the download runs.
            httpWebRequest = Create(api, args);
            // Intermediate progress always reports state "200", because the real state is known
            // only after the reply is parsed.
            var reply = JObject.Parse(Encoding.UTF8.GetString(
                Read(httpWebRequest, progress => callBack?.Invoke(progress, null, new DataRequestResult { State = "200" }))));
            // The final callback always passes 100, even when the reply's state is not "200"; that
            // state is carried in the result.
            callBack?.Invoke(100, reply.ToObject<DownloadModel>(), Result(reply));
        }

        /// <summary>
        /// Every JSON call goes through here; reply text that is not a JSON object makes
        /// JObject.Parse throw its own exception, not the "500" one.
        /// </summary>
        private JObject Post(string api, object args) => JObject.Parse(Encoding.UTF8.GetString(Read(Create(api, args), null)));

        /// <summary>A POST of args as JSON, with the user's email and token unless args name their own.</summary>
        private static HttpWebRequest Create(string api, object args)
        {
            // Null args become an empty object, so every request still carries an email and a
            // token.
            var body = args == null ? new JObject() : JObject.FromObject(args);
            // The check is for the property's presence, so args that set email or token, even to
            // null, keep their own value.
            if (body.Property("email") == null)
                body["email"] = User.Instance.Email;
            if (body.Property("token") == null)
                body["token"] = User.Instance.token;
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            // Trailing slashes are trimmed before "/api/" is added; for example, a base ending in
            // "x/" with api "login" gives "x/api/login".
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + "/api/" + api);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            // Only a WebException while opening or writing the body becomes the "500" exception;
            // other exceptions pass through unchanged.
            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            catch (WebException)
            {
                throw new Exception("500");
            }
            return request;
        }

        /// <summary>Reads the whole reply, reporting progress (0-100) while it arrives.</summary>
        private static byte[] Read(HttpWebRequest request, Action<double> progress)
        {
            try
            {
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    // The reply is copied into memory in 8192-byte chunks, because its length may
                    // be unknown.
                    var data = new MemoryStream();
                    var buffer = new byte[8192];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        data.Write(buffer, 0, count);
                        // Progress is reported only when Content-Length is positive, and it stops
                        // before the last chunk. For example, with 20000 bytes it reports 40.96
                        // after 8192 bytes and 81.92 after 16384, and the final chunk reaching
                        // 20000 reports nothing.
                        if (progress != null && response.ContentLength > 0 && data.Length < response.ContentLength)
                            progress(data.Length * 100.0 / response.ContentLength);
                    }
                    return data.ToArray();
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                // A WebException, including HTTP error statuses raised by GetResponse, and an
                // IOException both become the "500" exception, which drops the original details.
                throw new Exception("500");
            }
        }
    }
}
