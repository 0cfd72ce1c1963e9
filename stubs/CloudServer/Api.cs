// Stands in for the cloud server's API: one method per call that Business.ICloud.ServerHelp makes.
// States: 200 OK, 201 invalid email, 202 wrong password/token/code, 203 not registered,
// 204 already registered, 205 no right.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>Answers one request from what the store holds.</summary>
    public class Api
    {
        private static readonly Dictionary<string, string> verifyCodes = new Dictionary<string, string>();
        private readonly Store store;
        private readonly JObject q;
        private readonly string imageBase;

        public Api(Store store, JObject request, string imageBase)
        {
            this.store = store;
            q = request;
            this.imageBase = imageBase;
        }

        /// <summary>The reply, or null for an unknown call.</summary>
        public JObject Call(string name)
        {
            switch (name)
            {
                case "register": return Register();
                case "login": return LogIn(null);
                case "sharelogin": return LogIn("shared");
                case "teacherlogin": return LogIn("teacher");
                case "tokenlogin": return TokenLogIn(false);
                case "sharetokenlogin": return TokenLogIn(true);
                case "changepassword": return ChangePassword();
                case "verifycode": return VerifyCode();
                case "checkverifycode": return CheckVerifyCode();
                case "version": return Version();
                case "feedback":
                    File.AppendAllText(Path.Combine(store.Folder, "feedback.txt"), q.ToString(Formatting.None) + "\n");
                    return Reply("200");
            }
            var me = Me();
            if (me == null)
                return Reply("202");
            var data = store.Data(me);
            var workspaces = (JObject)data["workspaces"];
            var maps = (JObject)data["maps"];
            var nodes = (JObject)data["nodes"];
            var ids = q["ids"]?.ToObject<List<string>>() ?? new List<string>();
            switch (name)
            {
                case "resetpassword":
                    me["password"] = q["password"];
                    return Token(me, true);
                case "schoolinfo": return Reply("200", Profile(me));
                case "weburl": return string.IsNullOrEmpty((string)me["webUrl"]) ? Reply("201") : Reply("200", me["webUrl"]);
                case "knowledgeright": return Reply(Flag(me, "knowledgeRight") ? "200" : "205");
                case "students": return Students(me);
                case "studentmap": return StudentMap(me);
                case "projects":
                    return Reply("200", new JArray(Values(workspaces).Select(w =>
                        new JObject { ["name"] = w["name"], ["identifier"] = w["identifier"] })));
                case "delrecords":
                    var records = Reply("200", data["deleted"]);
                    records["token"] = me["token"];
                    return records;
                case "datainfo":
                    var info = Owner(me, Reply("200"));
                    info["tworkspaces"] = new JArray(Values(workspaces).Where(w => ids.Contains((string)w["identifier"])).Select(w =>
                    {
                        var c = (JObject)w.DeepClone();
                        c["tfileCount"] = Values(maps).Count(m => (string)m["workSpaceIdentifier"] == (string)w["identifier"]);
                        return c;
                    }));
                    info["tfiles"] = new JArray(Values(maps).Where(m => ids.Contains((string)m["workSpaceIdentifier"])));
                    return info;
                case "projectdata":
                    var projectMaps = Values(maps).Where(m => ids.Contains((string)m["workSpaceIdentifier"])).ToList();
                    return Download(me, Values(workspaces).Where(w => ids.Contains((string)w["identifier"])), projectMaps, NodesOf(nodes, projectMaps));
                case "files":
                    var fileMaps = Values(maps).Where(m => ids.Contains((string)m["identifier"])).ToList();
                    return Download(me, new JObject[0], fileMaps, NodesOf(nodes, fileMaps));
                case "recyclelist":
                    return Reply("200", new JArray(data["recycle"].Select(r =>
                    {
                        var c = (JObject)r.DeepClone();
                        c.Remove("tnodes");
                        return c;
                    })));
                case "recyclefiles":
                    var items = data["recycle"].Where(r => ids.Contains((string)r["identifier"])).ToList();
                    return Download(me, items.Select(r => r["tworkspace"]), items.SelectMany(r => r["tfiles"]), items.SelectMany(r => r["tnodes"]));
                case "imageuris":
                    var uris = new JObject();
                    foreach (var mapId in ids)
                        uris[mapId] = new JArray(Nodes(me, Values(nodes).Where(n => (string)n["mapIdentifier"] == mapId))
                            .Where(n => (string)n["imageUrl"] != null)
                            .Select(n => new JObject { ["identifier"] = n["identifier"], ["imageUrl"] = n["imageUrl"] }));
                    return Reply("200", uris);
                case "upload": return Upload(me, data, false);
                case "uploadproject": return Upload(me, data, true);
                case "delete": return Delete(me, data);
                case "uploadimages":
                    foreach (var image in q["images"] ?? new JArray())
                        store.SaveImage(me, (string)image["identifier"], Path.GetExtension("x" + (string)image["extension"]), image["data"].ToObject<byte[]>());
                    return Reply("200", new JArray(Nodes(me, (q["images"] ?? new JArray()).Select(i => new JObject { ["identifier"] = i["identifier"] }))));
            }
            return null;
        }

        private static JObject Reply(string state, JToken data = null)
        {
            var reply = new JObject { ["state"] = state };
            if (data != null)
                reply["data"] = data;
            return reply;
        }

        private static IEnumerable<JObject> Values(JObject table)
        {
            return table.Properties().Select(p => (JObject)p.Value);
        }

        private static bool IsEmail(string value)
        {
            return value != null && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        private static bool Flag(JObject account, string key)
        {
            return account.Value<bool?>(key) == true;
        }

        private static int Identity(JObject account)
        {
            return account.Value<int?>("identity") ?? 1;
        }

        /// <summary>The account whose email and token the request carries.</summary>
        private JObject Me()
        {
            var account = store.Account((string)q["email"]);
            var token = (string)q["token"];
            return account != null && !string.IsNullOrEmpty(token) && token == (string)account["token"] ? account : null;
        }

        private JObject Token(JObject account, bool renew)
        {
            if (renew)
                account["token"] = Guid.NewGuid().ToString("N");
            store.SaveAccounts();
            var reply = Reply("200");
            reply["token"] = account["token"];
            return reply;
        }

        private JObject Register()
        {
            var email = (string)q["email"];
            if (!IsEmail(email))
                return Reply("201");
            if (store.Account(email) != null)
                return Reply("204");
            if (string.IsNullOrEmpty((string)q["password"]))
                return Reply("202");
            var account = new JObject { ["email"] = email, ["password"] = q["password"], ["identity"] = 1,
                ["createTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            store.Accounts.Add(account);
            return Token(account, true);
        }

        /// <summary>A session keeps the account's token until the password changes.</summary>
        private JObject LogIn(string role)
        {
            var email = (string)q["email"];
            if (!IsEmail(email))
                return Reply("201");
            var account = store.Account(email);
            if (account == null)
                return Reply("203");
            if ((string)account["password"] != (string)q["password"])
                return Reply("202");
            if (role == "shared" && !Flag(account, "shared") || role == "teacher" && Identity(account) != 2)
                return Reply("205");
            return Token(account, string.IsNullOrEmpty((string)account["token"]));
        }

        private JObject TokenLogIn(bool shared)
        {
            var account = store.Account((string)q["email"]);
            if (account == null)
                return Reply("203");
            if (Me() == null)
                return Reply("202");
            return Reply(shared && !Flag(account, "shared") ? "205" : "200");
        }

        private JObject ChangePassword()
        {
            var email = (string)q["email"];
            if (!IsEmail(email))
                return Reply("201");
            var account = store.Account(email);
            if (account == null)
                return Reply("203");
            if ((string)account["password"] != (string)q["oldPassword"])
                return Reply("202");
            account["password"] = q["password"];
            return Token(account, true);
        }

        /// <summary>The code goes to outbox.txt of the data folder, which stands in for the mail.</summary>
        private JObject VerifyCode()
        {
            var email = (string)q["email"];
            if (!IsEmail(email))
                return Reply("201");
            var code = new Random().Next(100000, 1000000).ToString();
            verifyCodes[email.ToLowerInvariant()] = code;
            File.AppendAllText(Path.Combine(store.Folder, "outbox.txt"), email + "\t" + q["codeType"] + "\t" + code + "\n");
            return Reply("200");
        }

        private JObject CheckVerifyCode()
        {
            var email = ((string)q["email"] ?? "").ToLowerInvariant();
            string code;
            if (!verifyCodes.TryGetValue(email, out code) || code != (string)q["code"])
                return Reply("202");
            verifyCodes.Remove(email);
            var account = store.Account(email);
            return account == null ? Reply("200") : Token(account, true);
        }

        /// <summary>versions.json of the data folder: { channel: { edition, content, force, url } }.</summary>
        private JObject Version()
        {
            var file = Path.Combine(store.Folder, "versions.json");
            var version = File.Exists(file) ? JObject.Parse(File.ReadAllText(file))[(string)q["channel"] ?? ""] as JObject : null;
            if (version == null)
                return Reply("201");
            var reply = (JObject)version.DeepClone();
            reply["state"] = "200";
            return reply;
        }

        private static JObject Profile(JObject account)
        {
            var profile = new JObject();
            foreach (var key in new[] { "name", "sex", "entranceYear", "classes", "school", "email", "identity", "createTime", "userId" })
                if (account[key] != null)
                    profile[key] = account[key];
            return profile;
        }

        /// <summary>The students of the teacher's school, grouped by class.</summary>
        private JObject Students(JObject teacher)
        {
            if (Identity(teacher) != 2)
                return Reply("205");
            var classes = store.Accounts.OfType<JObject>()
                .Where(a => Identity(a) == 1 && (string)a["school"] == (string)teacher["school"])
                .GroupBy(a => (string)a["classes"] ?? "").OrderBy(g => g.Key).ToList();
            var school = new JObject { ["schoolId"] = teacher["schoolId"] ?? 0, ["schoolName"] = teacher["school"],
                ["classInfo"] = new JArray(classes.Select((c, i) => new JObject { ["id"] = i + 1, ["className"] = c.Key,
                    ["students"] = new JArray(c.Select(Profile)) })) };
            return Reply("200", new JArray(school));
        }

        private JObject StudentMap(JObject teacher)
        {
            if (Identity(teacher) != 2)
                return Reply("205");
            var student = store.AccountById((string)q["studentId"]);
            if (student == null || (string)student["school"] != (string)teacher["school"])
                return Reply("203");
            var nodes = Values((JObject)store.Data(student)["nodes"]).Where(n => (string)n["mapIdentifier"] == (string)q["mapId"]);
            return Reply("200", new JArray(Nodes(student, nodes)));
        }

        private static IEnumerable<JObject> NodesOf(JObject nodes, List<JObject> maps)
        {
            var mapIds = maps.Select(m => (string)m["identifier"]).ToList();
            return Values(nodes).Where(n => mapIds.Contains((string)n["mapIdentifier"]));
        }

        /// <summary>Copies of the nodes, each with the URL of its uploaded image, if any.</summary>
        private IEnumerable<JObject> Nodes(JObject owner, IEnumerable<JToken> nodes)
        {
            return nodes.Select(n =>
            {
                var c = (JObject)n.DeepClone();
                var image = store.ImageName(owner, (string)c["identifier"]);
                if (image != null)
                    c["imageUrl"] = imageBase + Store.UserId(owner) + "/" + image;
                return c;
            }).ToList();
        }

        /// <summary>The reply names the account by the email as sent, which the client compares with its own.</summary>
        private JObject Owner(JObject account, JObject reply)
        {
            reply["token"] = account["token"];
            reply["userId"] = account["userId"];
            reply["email"] = q["email"];
            return reply;
        }

        private JObject Download(JObject me, IEnumerable<JToken> workspaces, IEnumerable<JToken> maps, IEnumerable<JToken> nodes)
        {
            var reply = Owner(me, Reply("200"));
            reply["tworkspaces"] = new JArray(workspaces.Select(w => w.DeepClone()));
            reply["tfiles"] = new JArray(maps.Select(m => m.DeepClone()));
            reply["tnodes"] = new JArray(Nodes(me, nodes));
            return reply;
        }

        /// <summary>
        /// Stores what is sent and stamps it with the upload time. A map sent has its nodes replaced by
        /// the nodes sent for it. A whole upload (uploadproject) replaces all the user's data: the
        /// workspaces it lacks go to the recycle bin and get a deletion record.
        /// </summary>
        private JObject Upload(JObject me, JObject data, bool whole)
        {
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var workspaces = (JObject)data["workspaces"];
            var maps = (JObject)data["maps"];
            var nodes = (JObject)data["nodes"];
            var sentSpaces = (q["tworkspaces"] ?? new JArray()).OfType<JObject>().ToList();
            var sentMaps = (q["tfiles"] ?? new JArray()).OfType<JObject>().ToList();
            if (whole)
            {
                foreach (var gone in Values(workspaces).Where(w => !sentSpaces.Any(s => (string)s["identifier"] == (string)w["identifier"])).ToList())
                    Recycle(data, gone, time);
                workspaces.RemoveAll();
                maps.RemoveAll();
                nodes.RemoveAll();
            }
            foreach (var node in NodesOf(nodes, sentMaps).ToList())
                nodes.Remove((string)node["identifier"]);
            foreach (var space in sentSpaces)
            {
                space["uploadTime"] = time;
                workspaces[(string)space["identifier"]] = space;
                // a workspace uploaded again (restored from the recycle bin) is no longer deleted
                foreach (var entry in data["recycle"].Concat(data["deleted"]).Where(r => (string)r["identifier"] == (string)space["identifier"]).ToList())
                    entry.Remove();
            }
            foreach (var map in sentMaps)
            {
                map["uploadTime"] = time;
                maps[(string)map["identifier"]] = map;
            }
            foreach (var node in (q["tnodes"] ?? new JArray()).OfType<JObject>())
                nodes[(string)node["identifier"]] = node;
            store.SaveData(me);
            var reply = Owner(me, Reply("200"));
            reply["uploadTime"] = time;
            return reply;
        }

        /// <summary>A workspace goes to the recycle bin with its maps and nodes and gets a deletion record.</summary>
        private static void Recycle(JObject data, JObject gone, string time)
        {
            var goneMaps = Values((JObject)data["maps"]).Where(m => (string)m["workSpaceIdentifier"] == (string)gone["identifier"]).ToList();
            ((JArray)data["recycle"]).Add(new JObject { ["name"] = gone["name"], ["identifier"] = gone["identifier"],
                ["recycleTime"] = time, ["tworkspace"] = gone, ["tfiles"] = new JArray(goneMaps),
                ["tnodes"] = new JArray(NodesOf((JObject)data["nodes"], goneMaps)), ["type"] = 0 });
            ((JArray)data["deleted"]).Add(new JObject { ["identifier"] = gone["identifier"], ["name"] = gone["name"], ["deleteTime"] = time });
        }

        /// <summary>
        /// Deletes exactly what is named: workspaces (recycled, with their maps and nodes), the maps of spaceMaps'
        /// workspaces, maps (with their nodes), the nodes of mapNodes' maps, and nodes.
        /// </summary>
        private JObject Delete(JObject me, JObject data)
        {
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var workspaces = (JObject)data["workspaces"];
            var maps = (JObject)data["maps"];
            var nodes = (JObject)data["nodes"];
            Func<string, List<string>> named = key => q[key]?.ToObject<List<string>>() ?? new List<string>();
            foreach (var gone in Values(workspaces).Where(w => named("workspaces").Contains((string)w["identifier"])).ToList())
            {
                Recycle(data, gone, time);
                workspaces.Remove((string)gone["identifier"]);
            }
            var spaceIds = named("workspaces").Concat(named("spaceMaps")).ToList();
            var goneMaps = Values(maps).Where(m => spaceIds.Contains((string)m["workSpaceIdentifier"]) || named("maps").Contains((string)m["identifier"])).ToList();
            var mapIds = goneMaps.Select(m => (string)m["identifier"]).Concat(named("mapNodes")).ToList();
            foreach (var node in Values(nodes).Where(n => mapIds.Contains((string)n["mapIdentifier"]) || named("nodes").Contains((string)n["identifier"])).ToList())
                nodes.Remove((string)node["identifier"]);
            goneMaps.ForEach(m => maps.Remove((string)m["identifier"]));
            store.SaveData(me);
            return Owner(me, Reply("200"));
        }
    }
}
