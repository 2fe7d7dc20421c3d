// Stand-in for World of Dorteria's download server, which can't be had here: a small HttpListener
// on 127.0.0.1 that the launcher is pointed at with --source. Under /downloads/ it serves a data
// folder as it is; its manifest.json with the true sha256 and size of each file it names; a folder
// whose name ends in .zip as that zip; and an exe style's file as the stand-in game with the style's
// key appended, so that every style has a hash of its own.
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
                byte[] body = path.StartsWith("/downloads/") ? Download(path.Substring("/downloads/".Length)) : null;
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
