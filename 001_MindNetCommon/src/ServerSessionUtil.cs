/*
 * Wraps the server calls of ServerHelp in static methods that do four jobs: log users in and
 * register them, fetch account and school data, download cloud projects into the local database,
 * and upload local changes incrementally. Each server wrapper builds a new ServerHelp, makes one
 * call and turns failures into values. An exception whose message is "500" usually becomes the
 * state "500" with a null, false or empty result, while other exceptions are either rethrown or
 * published as a TrackedMessage through the event aggregator's SendMessageEvent. Outcomes come
 * back through ref state strings, out result objects, tuples or callbacks, and catch blocks that
 * have no state parameter write the static state field. Downloads pass the received DownloadModel
 * to its own save methods. The incremental upload compares local upload times with cloud metadata
 * from RequestDataInfoList, sends only what differs, and then stamps the server's time on what it
 * sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Business;
using Infrastucture;
using DAL;
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.BusinessModel.Extension;
using Business.ICloud;
using Business.JsonData;
using Business.Enum;
using Business.BusinessModel.Model;
using System.Text.RegularExpressions;
using System.Net;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;

namespace MindNetCommon
{
    /// <summary>
    /// Methods that talk to the server create a new ServerHelp for each call, so no helper instance
    /// is shared between calls; the state field is the only static mutable member.
    /// </summary>
    public class ServerSessionUtil
    {
        /// <summary>
        /// Shared status field. The download and image helpers write to it instead of a ref
        /// parameter, so concurrent calls overwrite each other's value.
        /// </summary>
        public static string state = "";

        #region --登录/注册相关--
        /// <summary>
        /// ServerHelp reports a server error by throwing an exception whose message is exactly
        /// "500". Here that case becomes state "500" with a null result, and any other exception
        /// reaches the caller. Most wrappers below follow the same pattern.
        /// </summary>
        public static string UserRegister(ref string state)
        {
            try
            {
                return new ServerHelp().UserRegister(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 是否是共享账户
        /// </summary>
        /// <param name="state"></param>
        /// <param name="shareSwitch"></param>
        /// <returns></returns>
        public static string UserLogIn(ref string state, bool shareSwitch = false)
        {
            // The shared-account log-in is used only when shareSwitch is set and the current email
            // equals User.ShareEmail. With shareSwitch false, the normal log-in runs even for that
            // email.
            try
            {
                var serverHelper = new ServerHelp();
                var token = shareSwitch && User.Instance.Email == User.ShareEmail
                    ? serverHelper.ShareAccountLogIn(ref state) : serverHelper.UserLogIn(ref state);
                // The first log-in of an account that has no data folder yet takes the guest's data.
                var folder = LocalConfigHelper.GetUserFolder(User.Instance.Email);
                // This check runs after the log-in call so that state holds its result. Any state
                // other than "200" skips the copy, and a folder that already exists is left
                // untouched.
                if (state == "200" && !Directory.Exists(folder))
                {
                    Util.GuestFileCopyTo(folder);
                }
                return token;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Unlike UserLogIn, the shared-account branch depends only on the email, with no switch.
        /// No token is returned, so the outcome is found only in state.
        /// </summary>
        public static void UserTokenLogin(ref string state)
        {
            try
            {
                var serverHelper = new ServerHelp();
                if (User.Instance.Email == User.ShareEmail)
                    serverHelper.SharedTokenLogin(ref state);
                else
                    serverHelper.UserTokenLogin(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Returns the fixed string "200"; a failure could only show up as an exception from
        /// LogOut.
        /// </summary>
        public static string UserLogOut()
        {
            User.Instance.LogOut();
            return "200";
        }

        public static string ChangePassword(ref string state)
        {
            try
            {
                return new ServerHelp().ChangePassword(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        public static string ResetPassword(ref string state)
        {
            try
            {
                return new ServerHelp().ResetPassword(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// There is no state parameter, so on a server "500" the string "500" is itself the result.
        /// </summary>
        public static string GetVerifyCode(string email, int codeType)
        {
            try
            {
                return new ServerHelp().GetVerifyCode(email, codeType);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    return "500";
                }
                else
                {
                    throw ex;
                }
            }
        }

        public static string CheckVerifyCode(string email, string verifyCode, ref string state)
        {
            try
            {
                return new ServerHelp().CheckVerifyCode(email, verifyCode, ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        #endregion

        #region --对外操作相关--
        public static SchoolInfoModel GetSchoolInfo(ref string state)
        {
            try
            {
                // The info is kept in the settings, where Util.GetSchoolInfo reads it.
                var schoolInfo = new ServerHelp().GetSchoolInfo(ref state);
                // Only a "200" reply is written back. Any other state returns whatever ServerHelp
                // produced, without saving it.
                if (state == "200")
                {
                    ConfigHelper.UpdateSchoolInfo(JsonConvert.SerializeObject(schoolInfo));
                }
                return schoolInfo;
            }
            catch (Exception ex)
            {
                // Every exception is published first, including the "500" case that is then turned
                // into a null result.
                TrackedMessage message = new TrackedMessage(
                    "获取学校学生信息时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        public static string GetSpecialWebUrl(ref string state)
        {
            try
            {
                return new ServerHelp().GetSpecialWebUrl(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }
        #endregion

        #region --数据云端操作相关--
        public static List<ProjectListItem> RequestProjectList(ref string state)
        {
            try
            {
                // Maps each server project to a ProjectListItem made of its name and identifier.
                // Unlike most wrappers here, every exception ends in null. State becomes "500"
                // only for the server "500" case; otherwise it keeps what ServerHelp left in it,
                // so callers should test the result for null.
                return new ServerHelp().RequestProjectList(ref state)
                    .Select(p => new ProjectListItem(p.name, p.identifier)).ToList();
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                return null;
            }
        }

        public static WorkspaceDelInfo RequestCloudWorkspaceDelRecords(User user, ref string state)
        {
            try
            {
                return new ServerHelp().RequestWorkspaceDelRecords(user, ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="user"></param>
        /// <param name="workspaceid"></param>
        /// <returns></returns>
        public static CloudDataInfo RequestDataInfoList(
            User user, List<string> workspaceid, out DataRequestResult dataRequestResult)
        {
            try
            {
                return new ServerHelp().RequestDataInfoList(user, workspaceid, out dataRequestResult);
            }
            catch (Exception ex)
            {
                // An out parameter must be set before the method returns, so the failure result is
                // filled in first. The method has no state parameter, so the "500" below goes to
                // the static field; a null return then means a server "500".
                dataRequestResult = new DataRequestResult() { State = "500" };
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return null;
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 获取云端回收站文件列表
        /// </summary>
        /// <param name="user"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static List<CloudRecycleItem> RequestCloudRecycleFileList(User user, ref string state)
        {
            try
            {
                return new ServerHelp().RequestCloudRecycleList(ref state);
            }
            catch (Exception ex)
            {
                // Every failure is published and ends in null; only a server "500" also sets
                // state.
                TrackedMessage message = new TrackedMessage(
                    "加载云端回收站文件列表时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                return null;
            }
        }


        #region --下载相关--



        public static void RequestFileList(List<FileList> fileLists, ref HttpWebRequest httpWebRequest,
            ServerHelp.DataDownloadCallBack callback)
        {
            try
            {
                // Progress and results come back through callback. If the call throws, the
                // callback is invoked once with progress 0, no data and State "500", so the caller
                // gets the failure through the same path as a normal result. The static state
                // field is set only for a server "500".
                new ServerHelp().DownloadCloudFile(fileLists, ref httpWebRequest, callback);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                var result = new DataRequestResult() { State = "500" };
                if (callback != null)
                {
                    callback(0, null, result);
                }
            }
        }

        public static Dictionary<string, List<CloudImageURI>> RequestImageURIs(
            List<MapModel> mapModels, ref HttpWebRequest httpWebRequest,
            out DataRequestResult dataRequestResult)
        {
            try
            {
                return new ServerHelp().RequestImageURIs(mapModels, ref httpWebRequest, out dataRequestResult);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                // Failures never return null: the caller gets an empty dictionary and a
                // DataRequestResult with State "500".
                dataRequestResult = new DataRequestResult() { State = "500" };
                return new Dictionary<string, List<CloudImageURI>>();
            }
        }



        /// <summary>
        /// 发送下载云端文件列表的请求
        /// </summary>
        /// <param name="fileLists"></param>
        public static void RequestCloudFileList(List<FileList> fileLists, ref HttpWebRequest httpWebRequest,
            ServerHelp.DataDownloadCallBack callback)
        {
            try
            {
                // Same contract as RequestFileList: a thrown exception becomes a single callback
                // with progress 0, null data and State "500".
                new ServerHelp().DownloadCloudFile(fileLists, ref httpWebRequest, callback);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                var result = new DataRequestResult() { State = "500" };
                if (callback != null)
                {
                    callback(0, null, result);
                }
            }
        }

        /// <summary>
        /// 发送下载云端文件列表的请求
        /// </summary>
        /// <param name="fileIDs"></param>
        public static void RequestCloudRecycleFileList(List<string> fileIDs, ref HttpWebRequest httpWebRequest,
            ServerHelp.DataDownloadCallBack dataDownloadCallBack)
        {
            try
            {
                // This path does not touch the static state field. Any exception, whatever its
                // message, is reported only through the callback with State "500".
                new ServerHelp().DownloadCloudRecycleFile(fileIDs, ref httpWebRequest, dataDownloadCallBack);
            }
            catch (Exception)
            {
                var result = new DataRequestResult() { State = "500" };
                if (dataDownloadCallBack != null)
                {
                    dataDownloadCallBack(0, null, result);
                }
            }
        }

        /// <summary>
        /// Progress is a percentage. shouldReload tells the receiver that the saved download
        /// contained at least one workspace or file.
        /// </summary>
        public delegate void DownloadCallback(double progress, bool shouldReload, string state);

        /// <summary>
        /// Receives the downloaded nodes of one student map, or null, together with the request
        /// state.
        /// </summary>
        public delegate void StuMapDldCallback(List<NodeModel> nodeList, string state);

        /// <summary>
        /// Returns the saved workspaces together with the server state. On any failure the list is
        /// empty, never null, and a failed local save gives the state "500".
        /// </summary>
        public static async Task<Tuple<List<WorkSpaceModel>, string>> RequestProjectData(
            List<ProjectListItem> items, ClientType clientType)
        {
            try
            {
                // This local hides the static field only inside the try block; the catch below is
                // outside its scope.
                string state = "";
                EventAggregatorRepository.GetInstance().eventAggregator
                    .GetEvent<TrackMessageEvent>().Publish("Cloud_User_Download");
                var serverHelper = new ServerHelp();
                List<Project> projectList = new List<Project>();
                foreach(var item in items)
                {
                    Project project = new Project();
                    project.identifier = item.identifier;
                    project.name = item.name;
                    projectList.Add(project);
                }
                // The ref state is overwritten right after by the model's own state, so the reply
                // stored in downloadModel decides the outcome. A null downloadModel throws on the
                // next line and ends in the catch.
                var downloadModel = serverHelper.RequestProjectData(projectList, ref state);
                state = downloadModel.state;
                // There are three outcomes. State "200" saves the data and returns the saved
                // workspaces. An empty state returns an empty list with that empty state. Any
                // other state, such as "404", falls through to the last return with an empty list
                // carrying it.
                if (!string.IsNullOrEmpty(state))
                {
                    if (state.Equals("200"))
                    {
                        var saved = await SaveData(downloadModel, clientType);
                        return new Tuple<List<WorkSpaceModel>, string>(saved ?? new List<WorkSpaceModel>(), saved == null ? "500" : state);
                    }
                }
                else
                {
                    return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
                }
                return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
            }
            catch (Exception ex)
            {
                // The local state is out of scope here, so this reads and writes the static field.
                // The returned tuple carries that field's current value.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                return new Tuple<List<WorkSpaceModel>, string>(new List<WorkSpaceModel>(), state);
            }
        }

        public static void RequestProjectData(List<ProjectListItem> items, ClientType clientType,
            DownloadCallback downloadCallback)
        {
            try
            {
                // Publishes the same tracking event as the async overload before any request is
                // made.
                EventAggregatorRepository.GetInstance().eventAggregator
                    .GetEvent<TrackMessageEvent>().Publish("Cloud_User_Download");
                var serverHelper = new ServerHelp();
                List<Project> projectList = new List<Project>();
                foreach (var item in items)
                {
                    Project project = new Project();
                    project.identifier = item.identifier;
                    project.name = item.name;
                    projectList.Add(project);
                }
                // The lambda is async void from the callback's point of view, so ServerHelp may
                // invoke the next callback before saving finishes. SaveToDatabase publishes its own
                // failure and returns false, which ends the download with the state "500".
                serverHelper.RequestProjectData(projectList, async (progress, downloadModel, dataRequestResult) =>
                {
                    // This local hides the static field, so the save result is reported without
                    // changing shared state.
                    string state = dataRequestResult.State;
                    // Rounding happens before the test. 99.996 becomes 100 and is treated as the
                    // final call, while 99.994 becomes 99.99 and is passed on as ordinary
                    // progress.
                    progress = Math.Round(progress, 2);
                    if (progress >= 100)
                    {
                        if (progress >= 100)
                        {
                            // The final step is first reported as 99.99, so the receiver does not
                            // see 100 before the data is saved. 100 is sent only after
                            // SaveToDatabase finishes, or at once when there is no model.
                            progress = 99.99;
                        }
                        if (downloadCallback != null)
                            downloadCallback(progress, false, state);
                        if (downloadModel != null)
                        {
                            if (!await downloadModel.SaveToDatabase(clientType))
                                state = "500";
                            // shouldReload is true only when the download brought at least one
                            // workspace or file. State still reflects a failed save, so a receiver
                            // can get 100, true and "500" together.
                            if ((downloadModel.tworkspaces != null && downloadModel.tworkspaces.Any())
                                || (downloadModel.tfiles != null && downloadModel.tfiles.Any()))
                            {
                                if (downloadCallback != null)
                                    downloadCallback(100, true, state);
                            }
                            else
                            {
                                if (downloadCallback != null)
                                    downloadCallback(100, false, state);
                            }
                        }
                        else
                        {
                            if (downloadCallback != null)
                            {
                                downloadCallback(100, false, state);
                            }
                            return;
                        }
                    }
                    else
                    {
                        if (downloadCallback != null)
                            downloadCallback(progress, false, state);
                    }
                });
            }
            catch (Exception ex)
            {
                // This method has no local state outside the lambda, so this writes the static
                // field and reports its value with progress 100 and no reload.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
                if (downloadCallback != null)
                    downloadCallback(100, false, state);
            }
        }

        /// <summary>
        /// The async RequestProjectData turns a null from here into the state "500", and it never
        /// passes null on to its caller.
        /// </summary>
        private static async Task<List<WorkSpaceModel>> SaveData(DownloadModel downloadModel, ClientType clientType)
        {
            try
            {
                var savedWorkspaceList = await downloadModel.SaveData(clientType);
                // DownloadModel.SaveData has published its own failure.
                if (savedWorkspaceList == null)
                    return null;
                var allWorkSpaceList = new List<WorkSpaceModel>();
                var localOnlyList = new List<WorkSpaceModel>();
                var finalList = new List<WorkSpaceModel>();
                foreach (var localModel in allWorkSpaceList)
                {
                    var serverModel = savedWorkspaceList.Find(m => m.identifier.Equals(localModel.identifier));
                    if (serverModel == null)
                    {
                        localOnlyList.Add(localModel);
                    }
                }
                finalList.AddRange(localOnlyList);
                finalList.AddRange(savedWorkspaceList);
                return finalList;
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage(
                    "保存下载数据至本地时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
            // Reached only after an exception: the error is published and null is returned, as for
            // a failed save.
            return null;
        }
        #endregion


        #region --上传相关--

        public static bool UploadProjectData(List<WorkSpaceModel> projects, ref string state)
        {
            try
            {
                // Records a tracking event before the upload. A server "500" returns false with
                // state "500"; other exceptions propagate.
                EventAggregatorRepository.GetInstance().eventAggregator
                     .GetEvent<TrackMessageEvent>().Publish("Cloud_User_Upload");
                var serverHelper = new ServerHelp();
                return serverHelper.UploadProjectData(ref state);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                    return false;
                }
                else
                {
                    throw ex;
                }
            }
        }


        /// <summary>
        /// 增量上传
        /// </summary>
        /// <param name="workSpaceModels"></param>
        public static bool UploadFileDataIncrementaly(List<WorkSpaceModel> workSpaceModels)
        {
            try
            {
                // Builds the upload set in stages. It chooses workspaces and collects their maps,
                // then fetches the cloud metadata and keeps only new or changed maps and
                // workspaces. Next it gathers every node and image of the kept maps, uploads them,
                // and finally stamps the server time on the local records.
                var modelList = new List<WorkSpaceModel>();
                var identifiers = new List<string>();
                var mapModelList = new List<MapModel>();
                var nodeModelList = new List<NodeModel>();
                var spaceRepository = new WorkSpaceRepository(DatabaseType.Local);
                var mapRepository = new MapRepository(DatabaseType.Local);
                var nodeRepository = new NodeRepository(DatabaseType.Local);

                // A null or empty argument means every local workspace is considered.
                if (workSpaceModels == null || !workSpaceModels.Any())
                {
                    var spaceList = spaceRepository.GetAll();
                    modelList.AddRange(spaceList);
                }
                else
                {
                    modelList.AddRange(workSpaceModels);
                }


                foreach (var model in modelList)
                {
                    identifiers.Add(model.identifier);
                    // Maps are collected for every workspace as GetAllChildrenMapModels returns
                    // them. identifiers holds the workspace ids that the cloud query needs.
                    mapModelList.AddRange(mapRepository.GetAllChildrenMapModels(model));
                }
                // With no workspace, or with workspaces that have no maps at all, nothing is sent
                // and false is returned, even if a workspace itself changed.
                if (!modelList.Any() || !mapModelList.Any())
                {
                    return false;
                }
                else
                {
                    DataRequestResult requestReult;
                    var cloudDataInfo = RequestDataInfoList(User.Instance, identifiers, out requestReult);
                    // A null here means the server-500 path of RequestDataInfoList. Nothing is
                    // uploaded, and the caller is told of the failure.
                    if (cloudDataInfo == null)
                    {
                        return false;
                    }
                    else
                    {
                        var uploadWorkspaceList = new List<WorkSpaceModel>();
                        var uploadMapList = new List<MapModel>();
                        var uploadNodeList = new List<NodeModel>();
                        var uploadImageRecords = new List<ImageRecord>();
                        foreach (var mapModel in mapModelList)
                        {
                            // A map with no local upload time is always sent, without checking the
                            // cloud list.
                            if (string.IsNullOrEmpty(mapModel.UploadTime))
                            {
                                uploadMapList.Add(mapModel);
                                continue;
                            }
                            var isExists = false;
                            var isNewer = false;
                            // A linear search of the cloud files by identifier, where the first
                            // match decides. A cloud entry without an upload time counts as
                            // changed. DateEquals uses the absolute difference, so a map is sent
                            // again whenever the two times are a second or more apart in either
                            // direction. For example, cloud 10:00:05 and local 10:00:03 differ by
                            // 2 s, so the map goes up.
                            foreach (var tfile in cloudDataInfo.tfiles)
                            {
                                if (tfile.identifier.Equals(mapModel.Identifier))
                                {
                                    isExists = true;
                                    if (string.IsNullOrEmpty(tfile.uploadTime))
                                    {
                                        isNewer = true;
                                    }
                                    else
                                    {
                                        // DateTime.Parse uses the current culture. Text it cannot
                                        // read throws, which ends the whole upload in the outer
                                        // catch with false.
                                        var cloudTime = DateTime.Parse(tfile.uploadTime);
                                        var localTime = DateTime.Parse(mapModel.UploadTime);
                                        var dateEquals = DateEquals(cloudTime, localTime);
                                        if (!dateEquals)
                                        {
                                            isNewer = true;
                                        }
                                    }
                                    break;
                                }
                            }
                            // Sent when the cloud has no file with this identifier, or when the
                            // two times differ.
                            if (!isExists || isNewer)
                            {
                                uploadMapList.Add(mapModel);
                            }
                        }

                        // Workspaces follow the same rule against cloudDataInfo.tworkspaces,
                        // independently of their maps. A workspace can be sent while none of its
                        // maps are, and the other way round.
                        foreach (var workspace in modelList)
                        {
                            if (string.IsNullOrEmpty(workspace.UploadTime))
                            {
                                uploadWorkspaceList.Add(workspace);
                                continue;
                            }
                            var isExists = false;
                            var isNewer = false;
                            foreach (var workspaceInfo in cloudDataInfo.tworkspaces)
                            {
                                if (workspaceInfo.identifier.Equals(workspace.identifier))
                                {
                                    isExists = true;
                                    if (string.IsNullOrEmpty(workspaceInfo.uploadTime))
                                    {
                                        isNewer = true;
                                    }
                                    else
                                    {
                                        var cloudTime = DateTime.Parse(workspaceInfo.uploadTime);
                                        var localTime = DateTime.Parse(workspace.UploadTime);
                                        var dateEquals = DateEquals(cloudTime, localTime);
                                        if (!dateEquals)
                                        {
                                            isNewer = true;
                                        }
                                    }
                                    break;
                                }
                            }
                            if (!isExists || isNewer)
                            {
                                uploadWorkspaceList.Add(workspace);
                            }
                        }

                        // ImageMaxSize is read as whole megabytes. A missing setting converts to
                        // 0, and a non-numeric one throws into the outer catch.
                        var imageMaxSize = Convert.ToInt32(ConfigurationManager.AppSettings["ImageMaxSize"]);
                        foreach (var uploadMap in uploadMapList)
                        {
                            // All nodes of a changed map are sent, not just the edited ones.
                            // Images are collected only from image nodes that have a resource
                            // file.
                            var mapNodeModels = nodeRepository.GetNodeModelsByMap(uploadMap);
                            uploadNodeList.AddRange(mapNodeModels);
                            foreach (var nodeModel in mapNodeModels)
                            {
                                if (nodeModel.NodeType == MMNodeType.Image)
                                {
                                    ImageRecord imgRecord = new ImageRecord();
                                    imgRecord.identifier = nodeModel.Identifier;
                                    var fileFullName = LocalConfigHelper.GetImageNodeResFile(nodeModel.Identifier);
                                    if (fileFullName != null && fileFullName.Length > 0)
                                    {
                                        var fileBytes = NodeRepository.ReadFileToByte(fileFullName);
                                        // 1048576 bytes is one mebibyte, so ImageMaxSize 2 gives a
                                        // limit of 2,097,152 bytes. A 3,000,000-byte file is
                                        // compressed and written back over the local file, while a
                                        // file at or below the limit is left as it is. With a
                                        // limit of 0, every non-empty image is compressed.
                                        var maxBytesCount = 1048576 * imageMaxSize;
                                        if (fileBytes.Length > maxBytesCount)
                                        {
                                            fileBytes = NodeRepository.CompressBytesToLessThanOneMB(fileBytes);
                                            try
                                            {
                                                // A failed overwrite is only published; the record
                                                // below still gets the same path.
                                                File.WriteAllBytes(fileFullName, fileBytes);
                                            }
                                            catch (Exception ex)
                                            {
                                                var message = new TrackedMessage(
                                                    "上传图片前压缩图片后覆盖本地图片时出错", MessageType.Error, ex);
                                                EventAggregatorRepository.GetInstance()
                                                    .eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                                            }
                                        }
             
                                        // The record carries only the path; no image bytes are
                                        // stored in it here.
                                        imgRecord.imagePath = fileFullName;

                                        uploadImageRecords.Add(imgRecord);
                                    }
                                }
                            }
                        }

                        // When no workspace or map has changed, the method reports success without
                        // sending any request.
                        if (!uploadWorkspaceList.Any() && !uploadMapList.Any())
                        {
                            return true;
                        }

                        var uploadDataInfo = new UploadDataInfo();
                        uploadDataInfo.WorkspaceModels.AddRange(uploadWorkspaceList);
                        uploadDataInfo.MapModels.AddRange(uploadMapList);
                        uploadDataInfo.NodeModels.AddRange(uploadNodeList);
                        if (uploadImageRecords != null && uploadImageRecords.Count > 0)
                        {
                            uploadDataInfo.ImageRecords.AddRange(uploadImageRecords);
                        }

                        DataUploadResult dataUploadResult;
                        // UploadFileData converts and clears the model lists inside
                        // uploadDataInfo, then sends them. On failure it publishes the error and
                        // still supplies a DataUploadResult, so the checks below run in both
                        // cases.
                        UploadFileData(User.Instance, uploadDataInfo, out dataUploadResult);
                        var uploadTime = dataUploadResult.UploadTime;
                        var userEmail = dataUploadResult.UserEmail;
                        // The result is used only if a user is still online. Logging out during
                        // the upload leaves the local records unstamped and returns false.
                        if (User.Instance == null || !User.Instance.isOnline)
                        {
                            return false;
                        }
                        // An empty reply email is accepted; a different non-empty email means
                        // another account answered, and nothing is stamped.
                        if (!string.IsNullOrEmpty(userEmail) && User.Instance.Email != userEmail)
                        {
                            return false;
                        }
                        // Without a server upload time nothing is stamped, so the same records
                        // count as changed on the next run.
                        if (string.IsNullOrEmpty(uploadTime))
                        {
                            return false;
                        }
                        // Workspaces and maps get the server's upload time in one transaction, and
                        // the next run compares that time against the cloud list. Nodes are not
                        // stamped here; they are sent again with any changed map.
                        DataInstanceManager.DataTransactionChangeAction(() =>
                        {
                            if (uploadWorkspaceList.Any())
                                spaceRepository.SaveToDatabase(uploadWorkspaceList, uploadTime);
                            if (uploadMapList.Any())
                                mapRepository.SaveToDatabase(uploadMapList, uploadTime);
                        }, null);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a date parse failure or a repository error, is
                // published and returns false.
                TrackedMessage message = new TrackedMessage(
                    "增量上传时出错！", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                return false;
            }
        }

        /// <summary>
        /// Changes uploadDataInfo in place. Each non-empty business-model list is converted with
        /// ToEntityList into its matching Server list and then cleared, so after the call the model
        /// lists are empty and only the entity lists hold the data.
        /// </summary>
        public static void UploadFileData(User user, UploadDataInfo uploadDataInfo, out DataUploadResult dataUploadResult)
        {
            try
            {
                if (uploadDataInfo.WorkspaceModels.Count > 0)
                {
                    uploadDataInfo.ServerSpaceModels.AddRange(
                        uploadDataInfo.WorkspaceModels.ToEntityList());
                    uploadDataInfo.WorkspaceModels.Clear();
                }
                if (uploadDataInfo.MapModels.Count > 0)
                {
                    // Maps without a workspace identifier get one before conversion, so the
                    // entities carry it. The map's own WorkSpaceModel comes first. Otherwise a
                    // parent map in the same upload whose ChildsIdentifiers lists this map
                    // supplies the workspace, using the parent's WorkSpaceModel before its
                    // WorkSpaceIdentifier.
                    var fileModels = uploadDataInfo.MapModels.FindAll(s => string.IsNullOrEmpty(s.WorkSpaceIdentifier));
                    if (fileModels != null && fileModels.Any())
                    {
                        fileModels.ForEach(map =>
                        {
                            if (map.WorkSpaceModel != null)
                            {
                                map.WorkSpaceIdentifier = map.WorkSpaceModel.identifier;
                            }
                            else
                            {
                                //说明这个map属于空间中的一部分(多级地图), 即一个子地图
                                uploadDataInfo.MapModels.ForEach(p =>
                                {
                                    // All maps in the upload are scanned and every matching parent
                                    // writes, so with several parents the last one in list order
                                    // wins. Parents resolved earlier in this pass count: if parent
                                    // B comes before child C and B already got its identifier, C
                                    // takes it from B. If C comes first while B has neither value,
                                    // C stays empty.
                                    if (p.ChildsIdentifiers != null && p.ChildsIdentifiers.Any()
                                        && p.ChildsIdentifiers.Contains(map.Identifier))
                                    {
                                        if (p.WorkSpaceModel != null)
                                        {
                                            map.WorkSpaceIdentifier = p.WorkSpaceModel.identifier;
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(p.WorkSpaceIdentifier))
                                            {
                                                map.WorkSpaceIdentifier = p.WorkSpaceIdentifier;
                                            }
                                        }
                                    }
                                });
                            }
                        });
                    }
                    uploadDataInfo.ServerMapModels.AddRange(
                        uploadDataInfo.MapModels.ToEntityList());
                    uploadDataInfo.MapModels.Clear();
                }

                if (uploadDataInfo.NodeModels.Count > 0)
                {
                    uploadDataInfo.ServerNodeModels.AddRange(
                        uploadDataInfo.NodeModels.ToEntityList());
                    uploadDataInfo.NodeModels.Clear();
                }

                // ServerHelp fills dataUploadResult on the successful path.
                new ServerHelp().UploadFileData(user, uploadDataInfo, out dataUploadResult);
            }
            catch (Exception ex)
            {
                // The out parameter must be assigned on this path too; a new DataUploadResult is
                // returned for the failed upload.
                dataUploadResult = new DataUploadResult();
                TrackedMessage message = new TrackedMessage(
                    "文件上传时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        public static string UploadImageData(User user, List<ImageRecord> imageRecords)
        {
            // There is no catch here, so any exception from ServerHelp goes straight to the
            // caller.
            return new ServerHelp().UploadImageData(user, imageRecords);
        }

        #endregion
        #endregion
        #region --未写代码--

        public static void UploadFile2KnowledgeBase(List<KnowledgeModel> knowledgeRecords)
        {

        }

        #region --不需要服务端ps--

        public static VersionInfo GetServerVersion(string channel)
        {
            try
            {
                // The reply is parsed as a JSON object; casting a missing key to string gives
                // null.
                JObject jObject = (JObject)JsonConvert.DeserializeObject(
                    new ServerHelp().GetServerVersion(channel));
                string _state = (string)jObject["state"];
                // Only state "200" together with a non-empty edition yields a VersionInfo;
                // anything else gives null.
                if (!string.IsNullOrEmpty(_state) && _state.Equals("200"))
                {
                    VersionInfo infomation = new VersionInfo();
                    string edition = (string)jObject["edition"];
                    if (string.IsNullOrEmpty(edition))
                    {
                        return null;
                    }
                    infomation.version = edition;
                    string content = (string)jObject["content"];
                    infomation.content = content;
                    // forceUpdate becomes true only for force "1". Any other non-empty text, such
                    // as "0", sets false, and a missing or empty force leaves the VersionInfo
                    // default.
                    string force = (string)jObject["force"];
                    if (!string.IsNullOrEmpty(force))
                    {
                        if (force.Equals("1"))
                            infomation.forceUpdate = true;
                        else
                            infomation.forceUpdate = false;
                    }
                    // The download URL is copied as it is and may be null when the key is absent.
                    infomation.downloadUrl = (string)jObject["url"];
                    return infomation;
                }
                return null;
            }
            catch (Exception ex)
            {
                // A server "500" gives null, just like an unusable reply. Other exceptions
                // propagate, including a reply that is not valid JSON or not a JSON object.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    return null;
                }
                else
                {
                    throw ex;
                }
            }

        }

        /// <summary>
        /// 比较时间差是否小于一秒
        /// </summary>
        /// <param name="dateTime1"></param>
        /// <param name="dateTime2"></param>
        /// <returns></returns>
        private static bool DateEquals(DateTime dateTime1, DateTime dateTime2)
        {
            // Only Days, Hours, Minutes and whole Seconds of the difference are checked, so
            // milliseconds are ignored and the result is true exactly when the gap is under one
            // second. For example, 12:00:00.900 and 12:00:00.100 differ by 800 ms and count as
            // equal. 12:00:01.200 and 12:00:00.100 differ by 1.1 s, Seconds is 1, so they are not
            // equal.
            var ts = (dateTime1 - dateTime2);
            if (Math.Abs(ts.Days) > 0 || Math.Abs(ts.Hours) > 0
                || Math.Abs(ts.Minutes) > 0 || Math.Abs(ts.Seconds) > 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private static bool IsEmail(string value)
        {
            return Regex.IsMatch(value, @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
        }

        public static string SendFeedBack2Server(string feedBack, string contactInfo)
        {
            try
            {
                var serverhelp = new ServerHelp();
                var productName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                // Version.ToString(3) keeps Major.Minor.Build, and the result is prefixed with
                // "Window ".
                var appVersion = "Window " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                // Empty feedback returns null without a request. Contact info is optional, but
                // when given it must pass IsEmail or null is returned.
                if (string.IsNullOrEmpty(feedBack))
                {
                    return null;
                }
                if (!string.IsNullOrEmpty(contactInfo))
                {
                    if (!IsEmail(contactInfo))
                    {
                        return null;
                    }
                }
                return serverhelp.SendFeedBack2Server(feedBack, contactInfo, productName, "MindNet", "window PC", "DeviceID", appVersion, "CN", "CN");
            }
            catch (Exception ex)
            {
                // Every exception is published with an empty message text and then rethrown, so
                // the caller sees it too.
                TrackedMessage message = new TrackedMessage(
                    "", MessageType.Error, ex, false);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                throw ex;
            }
        }
        #endregion

        private static byte[] ImageToByte(string imagePath)
        {
            // A null path gives an empty array; File.ReadAllBytes throws for a missing file.
            if (imagePath == null)
            {
                return new byte[0];
            }
            return File.ReadAllBytes(imagePath);
        }

        #endregion

        #region --班级空间相关--

        /// <summary>
        /// 老师登录
        /// </summary>
        /// <param name="user">教师账户</param>
        public static async Task<List<string>> GetTeacherLogStateAsync(User user)
        {
            string state = "";
            try
            {
                // TeacherLogin runs on a thread-pool thread. The lambda captures the local state,
                // so the ref write is visible here after the await.
                var tokenResult = await Task.Run(() =>
                {
                    var serverHelp = new ServerHelp();
                    return serverHelp.TeacherLogin(ref state);
                });
                // The list holds the state first and the token second.
                return new List<string>() { state, tokenResult };

            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown to the awaiting caller.
                Logger.LogException("", ex);
                throw ex;
            }
        }

        public static async Task<bool> GetKnowledgeSnycRightAsync(User user)
        {
            try
            {
                var result = await Task.Run(() =>
                {
                    var serverHelp = new ServerHelp();
                    return serverHelp.KnowledgeSnycRightVerify();
                });
                // Only the exact reply "200" grants the right; other replies and any exception
                // give false.
                if (result == "200")
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                Logger.LogException("", ex);
                return false;
            }
        }

        public static async Task<List<SchoolInfo>> GetSchoolInfoAsync()
        {
            // The state from GetStudentList is discarded, and exceptions reach the caller through
            // the awaited task.
            return await Task.Run(() =>
            {
                //从班级空间获取数据
                string state = "";
                return new ServerHelp().GetStudentList(ref state);
            });
        }

        /// <summary>
        /// The callback is always invoked exactly once, after the request, with this call's own
        /// state. When there is no token, the state is empty.
        /// </summary>
        public static void RequestStudentMapData(string studentId, MapModel mapModel,
            StuMapDldCallback callback)
        {
            List<NodeModel> nodeList = null;
            string state = "";
            try
            {
                var serverHelper = new ServerHelp();
                // Without a token the request is skipped and nodeList stays null.
                if (User.Instance.token != null)
                {
                    // A null mapModel gives a null id through ?., so it falls into the "500"
                    // branch along with an empty studentId, and no request is made.
                    string mapid = mapModel?.Identifier;
                    if (!string.IsNullOrEmpty(studentId) && !string.IsNullOrEmpty(mapid))
                    {
                        // The callback runs below, outside the try, so an exception it throws
                        // reaches the caller.
                        nodeList = serverHelper.DownloadStudentTfile(
                              User.Instance.token, studentId, mapid, ref state);
                    }
                    else
                    {
                        state = "500";
                    }
                }
            }
            catch (Exception ex)
            {

                // Other exceptions are swallowed. Because state is passed by ref, the callback
                // still gets whatever value the helper had written before it threw.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Equals("500"))
                {
                    state = "500";
                }
            }
            callback(nodeList, state);
        }
        #endregion

    }
}
