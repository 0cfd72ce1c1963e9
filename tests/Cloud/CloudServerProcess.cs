using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace MindNet.Tests.Cloud
{
    /// <summary>
    /// Makes ConfigurationManager.AppSettings one writable collection, seeded from the config file, so a
    /// test can point a setting at its own value (Mono builds a new read-only copy on every read).
    /// </summary>
    public sealed class TestAppSettings : IInternalConfigSystem
    {
        private static TestAppSettings installed;
        private readonly IInternalConfigSystem inner;
        private readonly NameValueCollection settings = new NameValueCollection();

        private TestAppSettings(IInternalConfigSystem inner)
        {
            this.inner = inner;
            var section = inner.GetSection("appSettings");
            if (section is AppSettingsSection appSettings)
                foreach (KeyValueConfigurationElement e in appSettings.Settings) settings[e.Key] = e.Value;
            else if (section is NameValueCollection values)
                settings.Add(values);
        }

        public static void Set(string key, string value)
        {
            if (installed == null)
            {
                var field = typeof(ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                    .First(f => f.FieldType == typeof(IInternalConfigSystem));
                installed = new TestAppSettings((IInternalConfigSystem)field.GetValue(null));
                field.SetValue(null, installed);
            }
            installed.settings[key] = value;
        }

        public object GetSection(string name) => name == "appSettings" ? settings : inner.GetSection(name);

        public void RefreshConfig(string name) => inner.RefreshConfig(name);

        public bool SupportsUserConfig => inner.SupportsUserConfig;
    }

    /// <summary>
    /// The cloud server stand-in run under mono on a free loopback port with a temp data folder holding one
    /// account; the setting CloudServerUrl points at it.
    /// </summary>
    public sealed class CloudServerProcess : IDisposable
    {
        public const string Email = "stu@mindnet.cn", Password = "pw1";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mindnet-cloud", Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private bool disposed;

        public CloudServerProcess()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "accounts.json"), "[{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}]");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var exe = typeof(global::CloudServer.Program).Assembly.Location;
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + Folder + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("the cloud server stand-in did not start");
            TestAppSettings.Set("CloudServerUrl", "http://127.0.0.1:" + port + "/");
        }

        /// <summary>The session token the server holds for the account.</summary>
        public string Token
        {
            get
            {
                // The server may be rewriting the file: read it again until it is whole.
                for (int i = 0; ; i++)
                {
                    try { return (string)JArray.Parse(File.ReadAllText(Path.Combine(Folder, "accounts.json")))[0]["token"]; }
                    catch (Exception) when (i < 20) { System.Threading.Thread.Sleep(50); }
                }
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}
