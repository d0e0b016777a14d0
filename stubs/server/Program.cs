// Stand-in for the vendor's web API (the server behind PrisaRio's sign-in, version check,
// dictionary, documentation and online count). Serves http://127.0.0.1:<port>/ from plain data
// files; every data file is re-read on each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VendorServer
{
    internal static class Program
    {
        static string _data;
        static readonly Dictionary<string, DateTime> _online = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        static readonly string[] DocKinds = { "term", "spec", "topic" };

        static int Main(string[] args)
        {
            int port = 8750;
            _data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServerData");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") _data = Path.GetFullPath(args[i + 1]);
                else { Console.Error.WriteLine("usage: VendorServer.exe [--port 8750] [--data <dir>]"); return 2; }
            }
            if (args.Length % 2 == 1) { Console.Error.WriteLine("usage: VendorServer.exe [--port 8750] [--data <dir>]"); return 2; }
            if (!Directory.Exists(_data)) { Console.Error.WriteLine("data folder not found: " + _data); return 1; }

            var prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try { listener.Start(); }
            catch (Exception e) { Console.Error.WriteLine("cannot listen on " + prefix + ": " + e.Message); return 1; }
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath, method = req.HttpMethod;
            int status;
            string body;
            try { status = Route(method, path, req, out body); }
            catch (Exception e) { status = 500; body = Err(e.GetType().Name + ": " + e.Message); }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception e) { Console.WriteLine("response failed: " + e.Message); }
            Console.WriteLine(method + " " + path + " -> " + status);
        }

        static int Route(string method, string path, HttpListenerRequest req, out string body)
        {
            if (method == "POST" && path == "/api/gh2/login/") return Login(ReadBody(req), out body);
            if (method == "GET" && path == "/api/gh2/verify/")
            {
                var acc = Authorised(req);
                if (acc == null) { body = Err("登录已失效"); return 401; }
                body = "{\"ok\":true,\"name\":" + Q(acc[2]) + ",\"account\":" + Q(acc[0]) + "}";
                return 200;
            }
            if (method == "GET" && path == "/api/gh2/version/")
            {
                int v;
                int.TryParse(req.QueryString["version"], out v);
                body = "{\"dict_fingerprint\":" + Q(Sha256Hex(File.ReadAllBytes(TranslatePath))) +
                       ",\"docs_fingerprint\":" + Q(DocsFingerprint()) + ",\"version\":" + v + "}";
                return 200;
            }
            if (method == "GET" && path == "/api/gh2/translate/")
            {
                if (Authorised(req) == null) { body = Err("未登录"); return 401; }
                body = Translate();
                return 200;
            }
            if (method == "GET" && path == "/api/gh2/docs/") { body = Docs(); return 200; }
            if (path == "/api/gh2/online/" && (method == "POST" || method == "GET")) return Online(method, req, out body);
            body = Err("not found");
            return 404;
        }

        // ---- sign-in ----

        static int Login(string json, out string body)
        {
            var o = ParseObject(json);
            string account = o != null ? (o.ContainsKey("account") ? o["account"] as string : null) : null;
            string password = o != null ? (o.ContainsKey("password") ? o["password"] as string : null) : null;
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password)) { body = Err("缺少账号或密码"); return 400; }
            var acc = Accounts().FirstOrDefault(a => string.Equals(a[0], account.Trim(), StringComparison.OrdinalIgnoreCase));
            if (acc == null || acc[1] != password) { body = Err("账号或密码错误"); return 401; }
            body = "{\"ok\":true,\"token\":" + Q(Token(acc)) + ",\"name\":" + Q(acc[2]) + ",\"account\":" + Q(acc[0]) + "}";
            return 200;
        }

        // Lines "account|password|display name"; # starts a comment.
        static List<string[]> Accounts()
        {
            var list = new List<string[]>();
            foreach (var raw in File.ReadAllLines(Path.Combine(_data, "accounts.txt"), Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split('|');
                if (p.Length < 3) continue;
                list.Add(new[] { p[0].Trim(), p[1].Trim(), p[2].Trim() });
            }
            return list;
        }

        static string Token(string[] acc)
        {
            var secret = File.ReadAllText(Path.Combine(_data, "secret.txt"), Encoding.UTF8).Trim();
            return Sha256Hex(Encoding.UTF8.GetBytes(acc[0] + ":" + acc[1] + ":" + secret));
        }

        // The account whose token is in "Authorization: Bearer <token>", or null.
        static string[] Authorised(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"];
            if (h == null || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            var token = h.Substring(7).Trim().ToLowerInvariant();
            if (token.Length == 0) return null;
            return Accounts().FirstOrDefault(a => Token(a) == token);
        }

        // ---- dictionary and docs ----

        static string TranslatePath { get { return Path.Combine(_data, "translate.tsv"); } }

        // translate.tsv: index<TAB>cn_Name<TAB>cn_NickName<TAB>cn_Text; grouped by the index's kind.
        static string Translate()
        {
            var groups = new List<KeyValuePair<string, List<string>>>();
            foreach (var raw in File.ReadAllLines(TranslatePath, Encoding.UTF8))
            {
                var line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var c = line.Split('\t');
                var parts = c[0].Split(':');
                if (parts.Length < 3 || parts[1].Length == 0) continue;
                string kind = parts[1], group = "GH2" + char.ToUpperInvariant(kind[0]) + kind.Substring(1);
                var g = groups.FirstOrDefault(x => x.Key == group);
                if (g.Key == null) { g = new KeyValuePair<string, List<string>>(group, new List<string>()); groups.Add(g); }
                var f = new StringBuilder("\"index\":" + Q(c[0].Trim()));
                string[] names = { "cn_Name", "cn_NickName", "cn_Text" };
                for (int i = 0; i < 3; i++)
                    if (c.Length > i + 1 && c[i + 1].Trim().Length > 0) f.Append(",\"" + names[i] + "\":" + Q(c[i + 1].Trim()));
                g.Value.Add("{\"model\":" + Q("gh2." + kind) + ",\"pk\":" + (g.Value.Count + 1) + ",\"fields\":{" + f + "}}");
            }
            return "{" + string.Join(",", groups.Select(g => Q(g.Key) + ":[" + string.Join(",", g.Value) + "]")) + "}";
        }

        static string[] DocFiles(string kind)
        {
            var dir = Path.Combine(_data, "docs", kind);
            if (!Directory.Exists(dir)) return new string[0];
            var files = Directory.GetFiles(dir, "*.txt");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        // docs/<kind>/<Name>.txt holds the cn_Text of gh2:doc:<kind>:<Name>.
        static string Docs()
        {
            var parts = new List<string>();
            foreach (var kind in DocKinds)
            {
                var rows = DocFiles(kind).Select(f => "{\"fields\":{\"index\":" +
                    Q("gh2:doc:" + kind + ":" + Path.GetFileNameWithoutExtension(f)) +
                    ",\"cn_Text\":" + Q(File.ReadAllText(f, Encoding.UTF8).Trim()) + "}}");
                parts.Add(Q("Doc" + char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "s") + ":[" + string.Join(",", rows) + "]");
            }
            return "{" + string.Join(",", parts) + "}";
        }

        // SHA-256 over each docs file's relative path and bytes, in a fixed order.
        static string DocsFingerprint()
        {
            using (var ms = new MemoryStream())
            {
                foreach (var kind in DocKinds)
                    foreach (var f in DocFiles(kind))
                    {
                        var name = Encoding.UTF8.GetBytes(kind + "/" + Path.GetFileName(f) + "\n");
                        ms.Write(name, 0, name.Length);
                        var b = File.ReadAllBytes(f);
                        ms.Write(b, 0, b.Length);
                    }
                return Sha256Hex(ms.ToArray());
            }
        }

        // ---- online count ----

        static int Online(string method, HttpListenerRequest req, out string body)
        {
            lock (_online)
            {
                var cutoff = DateTime.UtcNow.AddMinutes(-10);
                foreach (var k in _online.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList()) _online.Remove(k);
                if (method == "GET")
                {
                    var ids = _online.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(Q);
                    body = "{\"online\":" + _online.Count + ",\"clients\":[" + string.Join(",", ids) + "]}";
                    return 200;
                }
                var o = ParseObject(ReadBody(req));
                var client = o != null && o.ContainsKey("client") ? o["client"] as string : null;
                if (string.IsNullOrEmpty(client)) { body = Err("缺少 client"); return 400; }
                _online[client] = DateTime.UtcNow;
                Console.WriteLine("online: " + _online.Count + " (" + client + ")");
                body = "{\"ok\":true,\"online\":" + _online.Count + "}";
                return 200;
            }
        }

        // ---- helpers ----

        static string ReadBody(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        static string Err(string msg) { return "{\"ok\":false,\"error\":" + Q(msg) + "}"; }

        // JSON string literal.
        static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in s ?? "")
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // A JSON object, or null when the body is not one (read with the plug-in's own MiniJson).
        static Dictionary<string, object> ParseObject(string s)
        {
            try { return PrisaRio.MiniJson.Parse(s) as Dictionary<string, object>; }
            catch (FormatException) { return null; }
        }
    }
}
