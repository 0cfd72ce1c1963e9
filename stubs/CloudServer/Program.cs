// Stands in for the cloud server of MindNet, which can't be had: it answers the HTTP+JSON calls of
// Business.ICloud.ServerHelp on loopback. Start: mono CloudServer.exe <port> [dataFolder]
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// Listens on http://127.0.0.1:port/. Calls are POST /api/&lt;name&gt; with a JSON body; the images it
    /// hands out are GET /images/&lt;userId&gt;/&lt;file&gt;. Requests are served one at a time.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var store = new Store(args.Length > 1 ? args[1] : "CloudData");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("CloudServer listening on port " + args[0] + ", data in " + Path.GetFullPath(store.Folder));
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(store, context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Serve(Store store, HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body = null;
            if (path.Length == 3 && path[0] == "images" && context.Request.HttpMethod == "GET")
            {
                var file = store.ImageFile(path[1], path[2]);
                if (file != null)
                    body = File.ReadAllBytes(file);
            }
            else if (path.Length == 2 && path[0] == "api" && context.Request.HttpMethod == "POST")
            {
                JObject request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = JObject.Parse(reader.ReadToEnd());
                var imageBase = "http://" + context.Request.Url.Authority + "/images/";
                var reply = new Api(store, request, imageBase).Call(path[1]);
                if (reply != null)
                {
                    body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    context.Response.ContentType = "application/json; charset=utf-8";
                }
            }
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
