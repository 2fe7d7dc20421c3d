// Stand-in for World of Dorteria's download server and website, which can't be had here: a small
// HttpListener on 127.0.0.1 that the launcher is pointed at with --source and --website.
// Under /downloads/ it serves a data folder as it is; its manifest.json with the true sha256 and size
// of each file it names; a folder whose name ends in .zip as that zip; and an exe style's file as the
// stand-in game with the style's key appended, so that every style has a hash of its own.
// /launcher_account.php is the site's account page as the launcher reads it, logging in against the
// data folder's accounts.json; every other path is a small page of the site.
// Run: Server.exe PORT DATA-FOLDER GAME-EXE (stubs/start does), or in process from the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Dorteria.Stubs
{
    public class StubServer
    {
        public readonly string Address;
        readonly string data, game;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public StubServer(int port, string data, string game)
        {
            Address = "http://127.0.0.1:" + port + "/";
            this.data = Path.GetFullPath(data);
            this.game = game;
            listener.Prefixes.Add(Address);
        }

        static void Main(string[] args)
        {
            StubServer s = new StubServer(int.Parse(args[0]), args[1], args[2]);
            s.Start();
            Console.WriteLine("serving " + s.data + " at " + s.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        void Answer(HttpListenerContext c)
        {
            try
            {
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                byte[] body;
                if (path.StartsWith("/downloads/")) body = Download(path.Substring("/downloads/".Length));
                else if (path == "/launcher_account.php")
                {
                    c.Response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(json.Serialize(Account(c)));
                }
                else
                {
                    c.Response.ContentType = "text/html; charset=utf-8";
                    body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><title>World of Dorteria" + (path == "/" ? "" : ": " + path.Trim('/'))
                        + "</title></head><body><h1>World of Dorteria</h1><p><a href=\"/news\">News from the realm</a></p>"
                        + "<p><a href=\"https://example.org/\">Elsewhere on the web</a></p></body></html>");
                }
                if (body == null)
                {
                    c.Response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("not here: " + path);
                }
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                c.Response.StatusCode = 500;
            }
            finally { c.Response.Close(); }
        }

        Dictionary<string, object> ReadJson(string name)
        {
            return (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(data, name)));
        }

        /// <summary>A relative link made absolute on this server, since the launcher fetches it as it is.</summary>
        string Absolute(string url, string under)
        {
            return url.StartsWith("http://") || url.StartsWith("https://") ? url : Address + under + url;
        }

        static IEnumerable Entries(Dictionary<string, object> manifest, string list)
        {
            object v;
            return manifest.TryGetValue(list, out v) && v is IEnumerable ? (IEnumerable)v : new object[0];
        }

        byte[] Download(string rel)
        {
            Dictionary<string, object> manifest = ReadJson("manifest.json");
            if (rel == "manifest.json")
            {
                // Every entry gets the hash and size of what this server hands out for its url.
                foreach (string list in new[] { "files", "catalog", "exeStyles" })
                    foreach (Dictionary<string, object> e in Entries(manifest, list))
                    {
                        byte[] bytes = Bytes(e["url"].ToString(), manifest);
                        if (bytes == null) continue;
                        using (SHA256 sha = SHA256.Create())
                            e["sha256"] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                        e["size"] = bytes.LongLength;
                        if (e.ContainsKey("image")) e["image"] = Absolute(e["image"].ToString(), "downloads/");
                    }
                return Encoding.UTF8.GetBytes(json.Serialize(manifest));
            }
            return Bytes(rel, manifest);
        }

        byte[] Bytes(string rel, Dictionary<string, object> manifest)
        {
            foreach (Dictionary<string, object> style in Entries(manifest, "exeStyles"))
                if (style["url"].ToString() == rel)
                {
                    List<byte> exe = new List<byte>(File.ReadAllBytes(game));
                    exe.AddRange(Encoding.UTF8.GetBytes(style["key"].ToString()));
                    return exe.ToArray();
                }
            string path = Path.Combine(data, rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path)) return File.ReadAllBytes(path);
            if (path.EndsWith(".zip") && Directory.Exists(path)) return Zip(path);
            return null;
        }

        // ---- the account page ----
        //
        // The login is a cookie signed with the account's password, so it outlives a restart of this
        // server; the csrf token is a cookie too, and a post must send the one the last ok answer gave.

        Dictionary<string, object> Account(HttpListenerContext c)
        {
            Dictionary<string, object> account = SignedIn(c.Request), answer = new Dictionary<string, object>();
            Cookie token = c.Request.Cookies["csrf"];
            string error = null;
            if (c.Request.HttpMethod == "POST")
            {
                Dictionary<string, string> form = Form(c.Request);
                string action = c.Request.QueryString["action"] ?? "";
                if (token == null || Field(form, "csrf") != token.Value) error = "This page has expired: reload it and try again.";
                else if (action == "login")
                {
                    account = Find(Field(form, "username"));
                    if (Field(form, "username") == "" || Field(form, "password") == "") error = "Enter your account name and your password.";
                    else if (account == null || account["password"].ToString() != Field(form, "password")) error = "That account name or password is wrong.";
                    else SetCookie(c, "session", Session(account), DateTime.UtcNow.AddDays(30));
                }
                else if (action == "logout")
                {
                    account = null;
                    SetCookie(c, "session", "", DateTime.UtcNow.AddDays(-1));
                }
            }
            answer["ok"] = error == null;
            if (error != null)
            {
                // The launcher takes a new token only from an ok answer, so an error keeps the old one.
                answer["error"] = error;
                answer["csrf"] = token != null ? token.Value : "";
                return answer;
            }
            answer["csrf"] = Guid.NewGuid().ToString("N");
            SetCookie(c, "csrf", answer["csrf"].ToString(), null);
            answer["user"] = account != null ? account["name"] : "";
            if (account == null) return answer;
            List<object> characters = new List<object>();
            foreach (Dictionary<string, object> ch in Entries(account, "characters"))
            {
                Dictionary<string, object> row = new Dictionary<string, object>(ch);
                row["url"] = Absolute(ch["url"].ToString(), "");
                characters.Add(row);
            }
            answer["characters"] = characters;
            return answer;
        }

        /// <summary>One Set-Cookie header a cookie: Mono's Response.Cookies sends only the last one.</summary>
        static void SetCookie(HttpListenerContext c, string name, string value, DateTime? expires)
        {
            c.Response.AppendHeader("Set-Cookie", name + "=" + value + "; Path=/" + (expires != null ? "; Expires=" + expires.Value.ToString("R") : ""));
        }

        Dictionary<string, object> Find(string name)
        {
            foreach (Dictionary<string, object> a in Entries(ReadJson("accounts.json"), "accounts"))
                if (string.Equals(a["name"].ToString(), name, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        static string Session(Dictionary<string, object> account)
        {
            using (SHA256 sha = SHA256.Create())
                return account["name"] + ":" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(account["name"] + ":" + account["password"]))).Replace("-", "");
        }

        Dictionary<string, object> SignedIn(HttpListenerRequest req)
        {
            Cookie session = req.Cookies["session"];
            if (session == null || session.Value.LastIndexOf(':') < 0) return null;
            Dictionary<string, object> account = Find(session.Value.Substring(0, session.Value.LastIndexOf(':')));
            return account != null && Session(account) == session.Value ? account : null;
        }

        static Dictionary<string, string> Form(HttpListenerRequest req)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8))
                foreach (string pair in r.ReadToEnd().Split('&'))
                {
                    int at = pair.IndexOf('=');
                    if (at > 0) form[Uri.UnescapeDataString(pair.Substring(0, at).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(at + 1).Replace('+', ' '));
                }
            return form;
        }

        static string Field(Dictionary<string, string> form, string name)
        {
            string v;
            return form.TryGetValue(name, out v) ? v : "";
        }

        /// <summary>The folder as a zip, the same bytes every time, so its hash holds between requests.</summary>
        static byte[] Zip(string folder)
        {
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string f in files)
                    {
                        ZipArchiveEntry e = zip.CreateEntry(f.Substring(folder.Length + 1).Replace('\\', '/'));
                        e.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        using (Stream s = e.Open()) s.Write(File.ReadAllBytes(f), 0, (int)new FileInfo(f).Length);
                    }
                return ms.ToArray();
            }
        }
    }
}
