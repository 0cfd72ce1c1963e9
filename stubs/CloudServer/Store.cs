// Stands in for the cloud server's storage: accounts and each user's workspaces, maps, nodes,
// recycle bin and images, kept in memory and written to files of the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// accounts.json: array of accounts; data/&lt;userId&gt;.json: one user's cloud data;
    /// images/&lt;userId&gt;/&lt;identifier&gt;.&lt;ext&gt;: uploaded images.
    /// </summary>
    public class Store
    {
        public readonly string Folder;
        public readonly JArray Accounts;
        private readonly Dictionary<string, JObject> userData = new Dictionary<string, JObject>();

        public Store(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "accounts.json");
            Accounts = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        public JObject Account(string email)
        {
            return Accounts.OfType<JObject>().FirstOrDefault(a =>
                string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase));
        }

        public JObject AccountById(string userId)
        {
            return Accounts.OfType<JObject>().FirstOrDefault(a => (string)a["userId"] == userId);
        }

        public void SaveAccounts()
        {
            foreach (JObject account in Accounts)
                if (string.IsNullOrEmpty((string)account["userId"]))
                    account["userId"] = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(Folder, "accounts.json"), Accounts.ToString());
        }

        public static string UserId(JObject account)
        {
            return (string)account["userId"];
        }

        /// <summary>workspaces, maps, nodes: objects keyed by identifier; recycle, deleted: lists.</summary>
        public JObject Data(JObject account)
        {
            if (string.IsNullOrEmpty(UserId(account)))
                SaveAccounts();
            var id = UserId(account);
            JObject data;
            if (!userData.TryGetValue(id, out data))
            {
                var file = DataFile(id);
                data = File.Exists(file) ? JObject.Parse(File.ReadAllText(file))
                    : new JObject { ["workspaces"] = new JObject(), ["maps"] = new JObject(),
                        ["nodes"] = new JObject(), ["recycle"] = new JArray(), ["deleted"] = new JArray() };
                userData[id] = data;
            }
            return data;
        }

        public void SaveData(JObject account)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            File.WriteAllText(DataFile(UserId(account)), Data(account).ToString());
        }

        private string DataFile(string userId)
        {
            return Path.Combine(Folder, "data", userId + ".json");
        }

        public void SaveImage(JObject account, string identifier, string extension, byte[] bytes)
        {
            var folder = Path.Combine(Folder, "images", UserId(account));
            Directory.CreateDirectory(folder);
            foreach (var old in Directory.GetFiles(folder, Path.GetFileName(identifier) + ".*"))
                File.Delete(old);
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(identifier) + extension), bytes);
        }

        /// <summary>The image's file name (identifier plus extension), or null when none was uploaded.</summary>
        public string ImageName(JObject account, string identifier)
        {
            var folder = Path.Combine(Folder, "images", UserId(account));
            if (string.IsNullOrEmpty(identifier) || !Directory.Exists(folder))
                return null;
            return Directory.GetFiles(folder).Select(Path.GetFileName)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == identifier);
        }

        public string ImageFile(string userId, string name)
        {
            var file = Path.Combine(Folder, "images", Path.GetFileName(userId), Path.GetFileName(name));
            return File.Exists(file) ? file : null;
        }
    }
}
