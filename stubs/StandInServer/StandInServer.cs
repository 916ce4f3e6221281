// STAND-IN for the maker's web services, which can't be had here. Listens on 127.0.0.1 only and
// answers from its own data folder: the update check and package download, the usage report,
// the software catalogue, and online registration (which always refuses).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace StandInServer
{
    public static class Server
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") data = args[i + 1];
            }
            var listener = Start(port, data);
            Console.WriteLine("stand-in server on http://127.0.0.1:" + port + "/ (data " + data + ")");
            Console.WriteLine("  ELMEREX_UPDATE_URL=http://127.0.0.1:" + port + "/dt/softupdate/check");
            Console.WriteLine("  RCW_USAGE_URL=http://127.0.0.1:" + port + "/dt/countsoftinfo");
            Console.WriteLine("  ELMEREX_SOFTCENTER_URL=http://127.0.0.1:" + port + "/soft/blog/api/resource/list");
            Console.WriteLine("  ELMEREX_REGISTER_URL=http://127.0.0.1:" + port + "/dt/getsoftkey");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            GC.KeepAlive(listener);
            return 0;
        }

        /// <summary>Starts serving on a background thread and returns the listener (Stop it to end).</summary>
        public static HttpListener Start(int port, string dataDir)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var th = new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    try { Handle(ctx, dataDir, port); }
                    catch (Exception ex) { Reply(ctx, 500, "text/plain", "err|" + ex.Message); }
                }
            });
            th.IsBackground = true;
            th.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext ctx, string data, int port)
        {
            string path = ctx.Request.Url.AbsolutePath;
            NameValueCollection form = ctx.Request.HttpMethod == "POST" ? ReadForm(ctx.Request) : ctx.Request.QueryString;
            if (path.EndsWith("/softupdate/check")) Reply(ctx, 200, "text/plain", UpdateCheck(form, data, port));
            else if (path.StartsWith("/download/")) Download(ctx, data, Path.GetFileName(path));
            else if (path.EndsWith("/countsoftinfo")) { RecordUsage(form, data); Reply(ctx, 200, "text/plain", "ok"); }
            else if (path == "/usage") Reply(ctx, 200, "text/plain; charset=utf-8", File.Exists(UsageLog(data)) ? File.ReadAllText(UsageLog(data)) : "");
            else if (path.EndsWith("/resource/list")) Reply(ctx, 200, "application/json; charset=utf-8", Catalogue(form, data));
            else if (path.EndsWith("/getsoftkey")) Reply(ctx, 200, "text/plain; charset=utf-8", "err|在线注册暂未开通，请联系作者获取注册码");
            else Reply(ctx, 404, "text/plain", "not found");
        }

        private static string UpdateCheck(NameValueCollection form, string data, int port)
        {
            if (string.IsNullOrEmpty(form["softcode"])) return "err|缺少 softcode";
            var info = ReadInfo(Path.Combine(data, "update", "package.txt"));
            string file = Path.Combine(data, "update", info["file"]);
            if (Weight(form["version"]) >= Weight(info["version"])) return "none|" + info["version"];
            byte[] bytes = File.ReadAllBytes(file);
            string sha;
            using (var s = SHA256.Create()) sha = string.Concat(s.ComputeHash(bytes).Select(b => b.ToString("x2")));
            return string.Join("|", "ok", info["version"], bytes.Length.ToString(), sha,
                "http://127.0.0.1:" + port + "/download/" + Uri.EscapeDataString(info["file"]), info["force"] ?? "0",
                Uri.EscapeDataString(info["file"]), Uri.EscapeDataString(info["notes"] ?? ""));
        }

        private static void Download(HttpListenerContext ctx, string data, string name)
        {
            string file = Path.Combine(data, "update", Uri.UnescapeDataString(name));
            if (!File.Exists(file)) { Reply(ctx, 404, "text/plain", "not found"); return; }
            byte[] bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string UsageLog(string data) { return Path.Combine(data, "usage.log"); }

        private static void RecordUsage(NameValueCollection form, string data)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\tsoftid=" + form["softid"] + "\tsoftname=" + form["softname"]
                + "\tmacaddress=" + form["macaddress"] + "\tlocalip=" + form["localip"] + "\tver=" + form["ver"];
            lock (typeof(Server)) File.AppendAllText(UsageLog(data), line + Environment.NewLine, Encoding.UTF8);
        }

        private static string Catalogue(NameValueCollection q, string data)
        {
            var ser = new JavaScriptSerializer();
            var all = ser.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(data, "catalogue.json"), Encoding.UTF8));
            string kw = (q["keyword"] ?? "").Trim();
            var hits = all.Where(r => kw.Length == 0 || (Convert.ToString(r["title"]) + " " + Convert.ToString(r["intro"])).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            int page = Math.Max(1, ToInt(q["pageNum"], 1)), size = Math.Max(1, ToInt(q["pageSize"], 24));
            var rows = hits.Skip((page - 1) * size).Take(size).ToList();
            var body = new Dictionary<string, object>
            {
                { "code", 0 }, { "msg", "ok" },
                { "data", new Dictionary<string, object> { { "total", hits.Count }, { "hasNextPage", page * size < hits.Count }, { "rows", rows } } }
            };
            return ser.Serialize(body);
        }

        private static Dictionary<string, string> ReadInfo(string file)
        {
            var d = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        private static long Weight(string v)
        {
            long w = 0;
            string[] parts = (v ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < 4; i++) w = w * 1000 + (i < parts.Length ? ToInt(parts[i], 0) : 0);
            return w;
        }

        private static int ToInt(string s, int fallback) { int v; return int.TryParse(s, out v) ? v : fallback; }

        private static NameValueCollection ReadForm(HttpListenerRequest req)
        {
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) return HttpUtility.ParseQueryString(sr.ReadToEnd());
        }

        private static void Reply(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }
    }
}
