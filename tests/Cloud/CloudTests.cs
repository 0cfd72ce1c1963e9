/*
 * Runs the program's cloud calls against a local server process. Each test starts its own server,
 * a fresh data folder and the test account as a logged-out user. Workspaces are saved through the
 * data layer, then uploaded, downloaded, deleted or synced. Results are checked in the server's
 * replies and in the local stores. Tests that drive a WinForms control install PumpedContext and
 * poll with Pump, which runs messages and posted continuations on the test thread until a
 * condition holds or 15 seconds pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Business;
using Business.BusinessModel;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.BusinessModel.Sync;
using Business.Enum;
using Business.ICloud;
using Business.JsonData;
using CCWin.SkinControl;
using DAL;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using Xunit;

namespace MindNet.Tests.Cloud
{
    /// <summary>The cloud calls of the program against the server stand-in, started anew for each test.</summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the server and its url setting
        /// exist before the user is set up.
        /// </summary>
        private readonly CloudServerProcess server = new CloudServerProcess();

        public CloudTests()
        {
            TestFolders.NewDataRoot();
            User.Instance.Email = CloudServerProcess.Email;
            User.Instance.Password = CloudServerProcess.Password;
            // An empty token and offline state make each test start as the guest; LogIn switches
            // to online.
            User.Instance.token = "";
            User.Instance.isOnline = false;
        }

        public void Dispose() => server.Dispose();

        private static void LogIn()
        {
            string state = "";
            // State "200" is the success code checked throughout.
            ServerSessionUtil.UserLogIn(ref state);
            Assert.Equal("200", state);
            User.Instance.isOnline = true;
        }

        /// <summary>A saved workspace whose folder holds one map: root with a, b (child c) and an image node with a local file.</summary>
        private static WorkSpaceModel NewWorkSpace(out MapModel map, out NodeModel image, out byte[] imageBytes)
        {
            var workSpace = Data.DataLayerTests.NewWorkSpace("w", out map);
            var folder = workSpace.rootFileModel;
            var nodes = new NodeRepository(DatabaseType.Local);
            image = new NodeModel { NodeType = MMNodeType.Image };
            nodes.AddSubModel(image, null, false, map.RootNodeModel);
            // A fixed seed gives the same 30000 bytes on every run.
            imageBytes = new byte[30000];
            new Random(3).NextBytes(imageBytes);
            Directory.CreateDirectory(LocalConfigHelper.GetRootFolder() + "Images");
            // The file is named by the image node's identifier under Images, where the image tests
            // look it up.
            File.WriteAllBytes(Path.Combine(LocalConfigHelper.GetRootFolder() + "Images", image.Identifier + ".png"), imageBytes);
            // The workspace and its folder map are saved in one data transaction, then flushed
            // before the workspace is returned.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { workSpace });
                new MapRepository(DatabaseType.Local).SaveData(folder);
            }, null);
            Data.DataLayerTests.Flush();
            return workSpace;
        }

        /// <summary>
        /// Renders a subtree as text such as root(a,b(c),image); image nodes print as "image"
        /// because their text isn't compared.
        /// </summary>
        private static string Tree(NodeModel node) =>
            (node.NodeType == MMNodeType.Image ? "image" : node.NodeString) + (node.SubNodeModels.Any() ? "(" + string.Join(",", node.SubNodeModels.Select(Tree)) + ")" : "");

        /// <summary>
        /// Queues posted callbacks instead of running them, so Pump runs them on the test thread.
        /// </summary>
        private sealed class PumpedContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
        }

        private readonly PumpedContext context = new PumpedContext();

        /// <summary>
        /// Each round handles WinForms messages, runs every queued continuation, then sleeps 10 ms;
        /// false means 15 s passed without the condition.
        /// </summary>
        private bool Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 15000)
            {
                Application.DoEvents();
                while (context.Posted.TryDequeue(out var posted))
                    posted();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Reads a private instance field by name, used to reach the control's child controls.
        /// </summary>
        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void UserLogLogsTheSavedUserInAndMarksItOnline()
        {
            // UpdateUserLog saves the current user, and UserLog logs in that saved user as
            // start-up does.
            ConfigHelper.UpdateUserLog();
            Util.UserLog();
            Assert.True(User.Instance.isOnline);
            Assert.Equal(server.Token, User.Instance.token);
            Assert.Contains(server.Token, ConfigHelper.GetUserLog());

            // a stored token takes the token check, which a stale token fails even with the right password
            User.Instance.token = "stale";
            ConfigHelper.UpdateUserLog();
            Util.UserLog();
            Assert.False(User.Instance.isOnline);
            // The failed token check also clears the token.
            Assert.Equal("", User.Instance.token);

            User.Instance.Password = "wrong";
            ConfigHelper.UpdateUserLog();
            Util.UserLog();
            Assert.False(User.Instance.isOnline);

            // no server: the failed transport ("500") leaves the user offline
            User.Instance.Password = CloudServerProcess.Password;
            ConfigHelper.UpdateUserLog();
            // Disposing kills the server process, so the next request can't connect.
            server.Dispose();
            Util.UserLog();
            Assert.False(User.Instance.isOnline);
        }

        [Fact]
        public void LogOutForgetsTheSavedUserSoTheNextStartStaysTheGuest()
        {
            LogIn();
            ConfigHelper.UpdateUserLog();
            // Logging out removes the saved log-in, so UserLog finds no user and Email is null.
            ServerSessionUtil.UserLogOut();
            Util.UserLog();
            Assert.False(User.Instance.isOnline);
            Assert.Null(User.Instance.Email);
        }

        [Fact]
        public void FirstLogInGivesTheAccountItsOwnStoresAndSettingsFromTheGuestData()
        {
            var guest = NewWorkSpace(out _, out _, out _);
            ConfigHelper.UpdateFormulaMode(false);
            LogIn();
            List<WorkSpaceModel> loaded = null;
            // The account's first store starts from the guest's data: the one guest workspace,
            // with formula mode still false.
            DataInstanceManager.GetInstance().InitDataFromDataBase(list => loaded = list);
            Assert.Equal(guest.identifier, Assert.Single(loaded).identifier);
            Assert.False(ConfigHelper.GetFormulaMode());
            // Changes made after log-in go to the account's own store and settings.
            ConfigHelper.UpdateFormulaMode(true);
            new WorkSpaceRepository(DatabaseType.Local).SaveToDatabase(new List<WorkSpaceModel> { new WorkSpaceModel { identifier = "own" } });
            Data.DataLayerTests.Flush();
            string state = "";
            ServerSessionUtil.GetSchoolInfo(ref state);
            Assert.Equal(CloudServerProcess.Email, Util.GetSchoolInfo().email);
            ConfigHelper.UpdateUserLog();

            // the guest's data stay as they were, and the saved log-in is where start-up reads it
            ORMDataManager.GetInstance().UserAccount = null;
            Assert.Single(new WorkSpaceRepository(DatabaseType.Local).GetAll());
            Assert.False(ConfigHelper.GetFormulaMode());
            Assert.Null(Util.GetSchoolInfo());
            Assert.Contains(server.Token, ConfigHelper.GetUserLog());
        }

        [Fact]
        public void ChangePasswordConfirmShowsTheOldPasswordErrorOrStoresTheNewToken()
        {
            LogIn();
            var oldToken = server.Token;
            var previous = SynchronizationContext.Current;
            try
            {
                using (var form = new Form())
                using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    var control = new ChangePasswordForm();
                    form.Controls.Add(control);
                    form.ClientSize = control.Size;
                    form.Show();
                    // the click's await resumes through a context that Pump runs on this thread (Mono's
                    // WinForms context posts to the thread that first used it)
                    SynchronizationContext.SetSynchronizationContext(context);
                    // Twenty rounds of messages let the form show and paint before its fields are
                    // used.
                    for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
                    var oldBox = Field<SkinTextBox>(control, "OldPasswordTextBox");
                    var oldError = Field<Label>(control, "OldPWErrorLabel");
                    var done = Field<SkinButton>(control, "DoneBtn");
                    oldBox.Text = "wrong";
                    Field<SkinTextBox>(control, "NewPasswordTextBox").Text = "pw2";
                    Field<SkinTextBox>(control, "VerifyPWTextBox").Text = "pw2";
                    // the text boxes' Paint hides the label again, so its showing is caught as it happens
                    bool shown = false;
                    oldError.VisibleChanged += (s, e) => shown |= oldError.Visible;
                    done.PerformClick();
                    Assert.True(Pump(() => shown), "old-password error");
                    // The refused change leaves the server's token as it was.
                    Assert.Equal(oldToken, server.Token);

                    // the success box is closed as soon as it shows
                    closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                    closer.Start();
                    oldBox.Text = CloudServerProcess.Password;
                    done.PerformClick();
                    // Success shows as a new server token that the saved log-in also holds.
                    Assert.True(Pump(() => server.Token != oldToken && (ConfigHelper.GetUserLog() ?? "").Contains(server.Token)), "new token");
                    Assert.Equal(server.Token, User.Instance.token);
                    Assert.False(oldError.Visible);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public async Task IncrementalUploadStampsTheMapThenDownloadBringsTheSameTreeIntoTheCloudStore()
        {
            // The mixed-case email must still log in to the account.
            User.Instance.Email = "Stu@mindnet.cn";
            LogIn();
            var space = NewWorkSpace(out var map, out _, out _);
            Assert.True(ServerSessionUtil.UploadFileDataIncrementaly(null));
            Data.DataLayerTests.Flush();
            // The map reloaded from the local store carries the upload time the server recorded
            // for it.
            var stamped = new MapRepository(DatabaseType.Local).GetAllChildrenMapModels(space).Single(m => m.Identifier == map.Identifier);
            var cloud = ServerSessionUtil.RequestDataInfoList(User.Instance, new List<string> { space.identifier }, out var result);
            Assert.Equal("200", result.State);
            Assert.False(string.IsNullOrEmpty(stamped.UploadTime));
            Assert.Equal(cloud.tfiles.Single(f => f.identifier == map.Identifier).uploadTime, stamped.UploadTime);

            var items = new List<ProjectListItem> { new ProjectListItem(space.name, space.identifier) };
            // The download goes to the CloudClient store, separate from Local, and that store is
            // then read to compare trees.
            var download = await ServerSessionUtil.RequestProjectData(items, ClientType.Cloud);
            Assert.Equal("200", download.Item2);
            var copy = new WorkSpaceRepository(DatabaseType.CloudClient).GetWorkSpaceModel(space.identifier, false);
            Assert.Equal("root(a,b(c),image)", Tree(copy.rootFileModel.ChildFileModels.Single().RootNodeModel));

            // a downloaded node whose font size (12.5) this program can't read fails the local save, in both forms
            new ServerHelp().UploadFileData(User.Instance, new UploadDataInfo { ServerNodeModels = {
                new ServerNodeModel { identifier = "odd", mapIdentifier = map.Identifier, font = "{\"size\":\"12.5\"}" } } }, out _);
            // The extra node is sent straight through ServerHelp, so it reaches the server
            // unparsed; the awaited download then fails with "500".
            Assert.Equal("500", (await ServerSessionUtil.RequestProjectData(items, ClientType.Cloud)).Item2);
            var last = new TaskCompletionSource<string>();
            // The callback form reports the same "500" with its final progress of 100.
            ServerSessionUtil.RequestProjectData(items, ClientType.Cloud, (progress, reload, state) => { if (progress >= 100) last.TrySetResult(state); });
            Assert.Equal("500", await last.Task);

            // with no server the upload times can't be compared, and the upload fails
            server.Dispose();
            // With the server gone, the incremental upload returns false.
            Assert.False(ServerSessionUtil.UploadFileDataIncrementaly(null));
        }

        [Fact]
        public void ImageUploadedWithItsMapComesBackByteForByte()
        {
            LogIn();
            NewWorkSpace(out var map, out var image, out var bytes);
            Assert.True(ServerSessionUtil.UploadFileDataIncrementaly(null));
            HttpWebRequest request = null;
            // Image urls are listed per map id, and the file name is the image node's id.
            var url = ServerSessionUtil.RequestImageURIs(new List<MapModel> { map }, ref request, out _)[map.Identifier].Single().imageUrl;
            Assert.Equal(image.Identifier, Path.GetFileNameWithoutExtension(url));
            byte[] back = null;
            // The buffer is kept only at progress 100 with state "200".
            new ServerHelp().DownloadImage(url, ref request, (progress, buffer, state) => back = progress >= 100 && state == "200" ? buffer : back);
            Assert.Equal(bytes, back);
            var file = Path.Combine(server.Folder, "copy.png");
            // The file overload both returns the bytes and writes them to the path.
            Assert.Equal(bytes, new ServerHelp().DownloadImage(url, file));
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }

        [Fact]
        public void WholeUploadCompressesOversizedImagesAndReportsAFailedImageUpload()
        {
            LogIn();
            NewWorkSpace(out var map, out var image, out _);
            // A 640×480 PNG replaces the image, and the downloaded copy must be between 1 byte and
            // 1 MiB.
            File.WriteAllBytes(LocalConfigHelper.GetImageNodeResFile(image.Identifier), Common.MindNetCommonImageExportTests.Png(640, 480, true));
            string state = "";
            Assert.True(ServerSessionUtil.UploadProjectData(null, ref state));
            HttpWebRequest request = null;
            var url = ServerSessionUtil.RequestImageURIs(new List<MapModel> { map }, ref request, out _)[map.Identifier].Single().imageUrl;
            Assert.InRange(new ServerHelp().DownloadImage(url, Path.Combine(server.Folder, "copy.png")).Length, 1, 1048576);

            User.Instance.token = "stale";
            // With a stale token the whole upload returns false and state "202".
            Assert.False(ServerSessionUtil.UploadProjectData(null, ref state));
            Assert.Equal("202", state);
        }

        [Fact]
        public void GetServerVersionReadsTheVersionTheServerHolds()
        {
            File.WriteAllText(Path.Combine(server.Folder, "versions.json"),
                "{\"win\":{\"edition\":\"2.1.0\",\"content\":\"修复\",\"force\":\"1\",\"url\":\"http://127.0.0.1/setup.exe\"}}");
            // The server reads versions by platform key; only win is set, so mac gives null.
            var info = ServerSessionUtil.GetServerVersion("win");
            Assert.Equal("2.1.0", info.version);
            Assert.Equal("修复", info.content);
            Assert.True(info.forceUpdate);
            Assert.Equal("http://127.0.0.1/setup.exe", info.downloadUrl);
            Assert.Null(ServerSessionUtil.GetServerVersion("mac"));
        }

        [Fact]
        public void SyncData2BackupPushesChangesAndDeletionsToTheCloud()
        {
            LogIn();
            var space = NewWorkSpace(out var map, out _, out _);
            var root = map.RootNodeModel;
            // a workspace uploaded from another computer, which this one doesn't hold
            var other = Data.DataLayerTests.NewWorkSpace("other", out _);
            bool? pushed = null;
            // One InsertOrReplace record holds both workspaces and their maps, including a
            // workspace this computer doesn't hold locally.
            var change = new List<DataInfo> { new DataInfo { DataType = DataInfoType.InsertOrReplace,
                WorkSpaceModels = { space, other }, MapModels = { space.rootFileModel, map, other.rootFileModel } } };
            DataInstanceManager.GetInstance().SyncData2Backup(change, ok => pushed = ok);
            Assert.True(pushed);
            // The sync doesn't replace the map's root model object.
            Assert.Same(root, map.RootNodeModel);
            string state = "";
            Func<DownloadModel> cloud = () => new ServerHelp().RequestProjectData(new List<Project> { new Project { identifier = space.identifier } }, ref state);
            // The cloud holds the folder and the map (2 files) and the map's 5 nodes: root, a, b,
            // c and the image.
            Assert.Equal(2, cloud().tfiles.Count);
            Assert.Equal(5, cloud().tnodes.Count);
            // the upload time is stored (the next incremental upload leaves the map), unless the user went offline
            Data.DataLayerTests.Flush();
            Assert.Equal(cloud().tfiles.Single(f => f.identifier == map.Identifier).uploadTime,
                new MapRepository(DatabaseType.Local).GetAllChildrenMapModels(space).Single(m => m.Identifier == map.Identifier).UploadTime);
            User.Instance.isOnline = false;
            DataInstanceManager.GetInstance().SyncData2Backup(change, ok => pushed = ok);
            // Offline, the sync reports false.
            Assert.False(pushed);
            User.Instance.isOnline = true;

            // deletions remove exactly what was deleted
            var c = map.GetNodeModels().Single(n => n.NodeString == "c");
            DataInstanceManager.GetInstance().SyncData2Backup(new List<DataInfo> { new DataInfo { DataType = DataInfoType.Delete, NodeModels = { c } } }, ok => pushed = ok);
            Assert.True(pushed);
            // Deleting c leaves 4 of the 5 nodes.
            Assert.Equal(4, cloud().tnodes.Count);
            var deletion = new List<DataInfo> { new DataInfo { DataType = DataInfoType.Delete, WorkSpaceModels = { space }, DeleteMapBySpaceIDs = { space.identifier } } };
            // The deletion is applied to the local data first, then the same record is synced.
            ORMDataManager.GetInstance().LocalChange(deletion, ok => Assert.True(ok));
            DataInstanceManager.GetInstance().SyncData2Backup(deletion, ok => pushed = ok);
            Assert.True(pushed);
            // Only the other workspace remains listed; the deleted one has no files and sits in
            // the recycle bin.
            Assert.Equal(other.identifier, ServerSessionUtil.RequestProjectList(ref state).Single().identifier);
            Assert.Empty(cloud().tfiles);
            Assert.Equal(space.identifier, ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state).Single().identifier);

            // uploaded again (as after a restore), it leaves the recycle bin and the deletion records
            DataInstanceManager.GetInstance().SyncData2Backup(change, ok => pushed = ok);
            Assert.Empty(ServerSessionUtil.RequestCloudRecycleFileList(User.Instance, ref state));
            Assert.Empty(ServerSessionUtil.RequestCloudWorkspaceDelRecords(User.Instance, ref state).data);
        }

        [Fact]
        public async Task AnEditIsSyncedAfterTheLocalWriteButNotTheUploadTimesTheDownloadOrTheGuestsEdits()
        {
            LogIn();
            var space = NewWorkSpace(out var map, out _, out _);
            Assert.True(ServerSessionUtil.UploadFileDataIncrementaly(null));
            var a = map.GetNodeModels().Single(n => n.NodeString == "a");
            string state = "";
            // Fetches the workspace's current data from the server on each call.
            Func<DownloadModel> cloud = () => new ServerHelp().RequestProjectData(new List<Project> { new Project { identifier = space.identifier } }, ref state);
            Action<string> edit = text =>
            {
                a.NodeString = text;
                // Only a local save and Flush happen here; any change in the cloud comes from the
                // sync that follows the local write.
                new NodeRepository(DatabaseType.Local).SaveToDatabase(a);
                Data.DataLayerTests.Flush();
            };
            edit("a2");
            Assert.Equal("a2", cloud().tnodes.Single(n => n.identifier == a.Identifier).nodeString);

            // the server stamps whatever it is sent, so a second later an unchanged stamp means nothing was sent
            var stamp = cloud().tfiles.Single(f => f.identifier == map.Identifier).uploadTime;
            // Waits over a second, so any new stamp would differ from the old one.
            Thread.Sleep(1100);
            Assert.True(ServerSessionUtil.UploadFileDataIncrementaly(null));
            var download = await ServerSessionUtil.RequestProjectData(
                new List<ProjectListItem> { new ProjectListItem(space.name, space.identifier) }, ClientType.Student);
            Assert.Equal("200", download.Item2);
            Data.DataLayerTests.Flush();
            // The second upload and the download sent nothing: still 2 files and the same stamp.
            Assert.Equal(2, cloud().tfiles.Count);
            Assert.Equal(stamp, cloud().tfiles.Single(f => f.identifier == map.Identifier).uploadTime);

            // the guest (not online) makes no call, though the token would still be taken
            User.Instance.isOnline = false;
            edit("a3");
            // The offline save isn't synced, so the cloud still holds a2.
            Assert.Equal("a2", cloud().tnodes.Single(n => n.identifier == a.Identifier).nodeString);
        }
    }
}
