// Stand-in for the runtime host that MainForm reads at ApiBaseUrl: serves /api/runtime/list from
// catalog.json beside it, and the stand-in installer's bytes as every entry's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GameRuntimeDownloader.Stubs
{
    public static class RuntimeHost
    {
        private const string FilesPath = "/files/";

        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://localhost:5080/");
            Console.WriteLine("运行库服务已启动，按 Ctrl+C 退出");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
            listener.Start();
            listener.BeginGetContext(OnRequest, listener);
            return listener;
        }

        private static void OnRequest(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext context;
            try { context = listener.EndGetContext(ar); }
            catch (Exception) { return; } // listener stopped
            listener.BeginGetContext(OnRequest, listener);

            using (var response = context.Response)
            {
                string path = context.Request.Url.AbsolutePath;
                var catalog = ReadCatalog();
                byte[] file = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"));
                byte[] body;
                if (path == "/api/runtime/list")
                {
                    body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { data = catalog.Select(r => ListEntry(r, file)) }));
                    response.ContentType = "application/json; charset=utf-8";
                }
                else if (path.StartsWith(FilesPath) && catalog.Any(r => (string)r["fileName"] == Uri.UnescapeDataString(path.Substring(FilesPath.Length))))
                {
                    body = file;
                    response.ContentType = "application/octet-stream";
                }
                else
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("Not Found");
                }
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static List<Dictionary<string, object>> ReadCatalog()
        {
            string json = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"));
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
        }

        private static Dictionary<string, object> ListEntry(Dictionary<string, object> entry, byte[] data)
        {
            var item = new Dictionary<string, object>(entry);
            item["fileUrl"] = FilesPath + Uri.EscapeDataString((string)entry["fileName"]);
            item["fileSize"] = data.LongLength;
            using (var md5 = MD5.Create()) item["md5"] = ToHex(md5.ComputeHash(data));
            using (var sha1 = SHA1.Create()) item["sha1"] = ToHex(sha1.ComputeHash(data));
            return item;
        }

        private static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
