using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;

namespace Dorteria
{
    /// <summary>
    /// The story in three sentences:
    ///
    ///   1. On launch we GET manifest.json from the download server.
    ///   2. Every file we hold must have the SAME sha256 the manifest says. Files whose
    ///      size+timestamp still match last time's verified hash are trusted without reading;
    ///      everything else is hashed and re-downloaded if wrong.
    ///   3. Downloads go to dorteria-downloads inside the game folder and are hashed before they
    ///      are kept.
    /// </summary>
    class Updater
    {
        public static string Source = "https://downloads.example/";
        static string UserAgent { get { return "DorteriaLauncher/1.3.0"; } }

        public Manifest Manifest;
        public Game Game;
        public State State;
        public List<FileEntry> Todo = new List<FileEntry>();
        public List<string> RemoveTodo = new List<string>();
        public Action<Progress> Report = delegate(Progress p) { };
        public volatile bool Cancel;

        /// <summary>Set when the launcher executable got replaced — the caller must hand over to the new one.</summary>
        public string SelfUpdatedTo;

        public Updater(Game g)
        {
            Game = g;
            State = new State(g);
        }

        // ------------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------------

        public static string Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException we)
            {
                // An error answer is closed too, or it keeps its pooled connection.
                if (we.Response != null) we.Response.Close();
                throw;
            }
        }

        public void LoadManifest()
        {
            // The ticks in the query string make every manifest URL unique, so no cache returns a
            // stale manifest.
            Manifest = Manifest.Parse(Get(Source + "manifest.json?t=" + DateTime.UtcNow.Ticks));
        }

        // ------------------------------------------------------------------
        // Verification
        // ------------------------------------------------------------------

        public static string Sha256(string path, Action<long> progress)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                var buf = new byte[1 << 20];
                long done = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if (progress != null) progress(done);
                }
                // Transforming a zero-length final block just finishes the hash over the blocks
                // already fed in.
                sha.TransformFinalBlock(buf, 0, 0);
                var sb = new StringBuilder();
                foreach (var b in sha.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Is this entry already exactly what the manifest wants?</summary>
        bool IsCurrent(FileEntry f, bool deep, Action<long> hashing)
        {
            string path = Game.PathOf(f.Dest);

            if (f.IsZip)
            {
                // A zip is "current" when the hash we last extracted is still the one the
                // manifest wants AND its top folder exists. Its inner files can't be checked
                // individually — the zip itself is the source of truth.
                var rec = State.Get(f.Key);
                // Zip entries are recorded with size -1 and ticks 0, so this check compares only
                // the hash and never the file metadata.
                return rec != null && Json.Str(rec, "sha256") == f.Sha256
                    && Directory.Exists(Path.Combine(path, f.Folder));
            }

            if (!File.Exists(path)) return false;
            var fi = new FileInfo(path);
            // The size check fails fast and needs no read.
            if (fi.Length != f.Size) return false;     // never hash a file of the wrong size

            var prev = State.Get(f.Key);
            // The fast path skips hashing only when the hash, size and write time all match the
            // last verified record. Passing deep forces a full hash every time.
            if (!deep && prev != null && Json.Str(prev, "sha256") == f.Sha256
                && Json.Long(prev, "size") == fi.Length
                && Json.Long(prev, "ticks") == fi.LastWriteTimeUtc.Ticks)
                return true;                            // unchanged since we verified it

            string hash = Sha256(path, hashing);
            if (hash != f.Sha256) return false;
            // The file is recorded only after its hash matched, so the next check can take the
            // fast path.
            State.Set(f.Key, hash, fi.Length, fi.LastWriteTimeUtc.Ticks);
            return true;
        }

        /// <summary>
        /// Decide what needs doing. Only files for OUR edition are considered.
        /// </summary>
        public void Check(bool deep)
        {
            Todo.Clear();
            RemoveTodo.Clear();

            var wanted = new List<FileEntry>();
            foreach (var f in Manifest.Files)
            {
                // Entries for "all" and entries for this edition are kept. Any other edition's
                // files are never checked or downloaded.
                if (f.Edition == "all" || f.Edition == Game.Edition) wanted.Add(f);
            }

            int done = 0;
            foreach (var f in wanted)
            {
                done++;
                if (Cancel) return;

                // Each loop pass gets its own copy of the index, so the hashing delegate reports
                // the one it was created for.
                int at = done;
                Report(new Progress
                {
                    Busy = true,
                    Label = "Checking your files",
                    Detail = at + " of " + wanted.Count,
                    Value = (at - 1) / (double)Math.Max(1, wanted.Count)
                });
                Action<long> hashing = delegate(long d)
                {
                    Report(new Progress
                    {
                        Busy = true,
                        Label = "Checking " + Path.GetFileName(f.Dest.Replace("{locale}", Game.Locale)),
                        Detail = at + " of " + wanted.Count + " · " + Theme.Size(d) + " of " + Theme.Size(f.Size),
                        Value = ((at - 1) + d / (double)Math.Max(1L, f.Size)) / Math.Max(1, wanted.Count)
                    });
                };

                if (!IsCurrent(f, deep, hashing)) Todo.Add(f);
            }
            // State.Save runs once after all checks. An early Cancel return skips it.
            State.Save();

            // Files the manifest no longer ships, and only if present.
            foreach (var rel in Manifest.Remove)
            {
                if (string.IsNullOrEmpty(rel)) continue;
                string path = Game.PathOf(rel);
                if (File.Exists(path)) RemoveTodo.Add(path);
            }
        }

        public long TodoBytes
        {
            get { long s = 0; foreach (var f in Todo) s += f.Size; return s; }
        }

        // ------------------------------------------------------------------
        // Fetching
        // ------------------------------------------------------------------

        static string UrlOf(string url, string sha)
        {
            // Absolute URLs are used as given, with no cache-busting query.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
            // escape each segment ourselves — a file name may contain a space or a '#'
            var parts = url.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            // The first 12 hex characters of the sha go into the query string. A changed file gets
            // a new URL, so a cache can't serve the old bytes; "ab12cd34ef56…" becomes
            // "?v=ab12cd34ef56".
            return Source + string.Join("/", parts) + "?v=" + (sha.Length >= 12 ? sha.Substring(0, 12) : sha);
        }

        /// <summary>Download one file, verify it, keep it. Retries on a network error.</summary>
        public void Download(string url, string sha, long size, string part, string title, int index, int count)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    DownloadOnce(url, sha, size, part, title, index, count);
                    if (Cancel) throw new OperationCanceledException();

                    // A file must never reach the game folder unless its hash is the hash we
                    // were promised.
                    string got = Sha256(part, null);
                    // Hashing the finished part is the only integrity check. Resumed and fresh
                    // downloads are both verified here, and a mismatch deletes the part so the
                    // next attempt doesn't resume from bad bytes.
                    if (got != sha)
                    {
                        File.Delete(part);
                        throw new IOException("the download came out damaged");
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    last = e;
                    if (Cancel) throw new OperationCanceledException();
                    // The back-off grows with each attempt, sleeping 2 s, then 4 s, then 6 s.
                    // Cancel is checked before the sleep, so a cancel never waits out a retry.
                    System.Threading.Thread.Sleep(2000 * attempt);
                }
            }
            throw new IOException(title + ": " + (last != null ? last.GetBaseException().Message : "failed"), last);
        }

        /// <summary>
        /// Resumes from a leftover .part file with a Range request. A .part already at or past the
        /// expected size can't be a valid prefix, so it is discarded. A size of 0 never triggers
        /// this, so an empty file always starts fresh.
        /// </summary>
        void DownloadOnce(string url, string sha, long size, string part, string title, int index, int count)
        {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have >= size && size > 0) { File.Delete(part); have = 0; }

            var req = (HttpWebRequest)WebRequest.Create(UrlOf(url, sha));
            req.UserAgent = UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            if (have > 0) req.AddRange(have);

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException we)
            {
                // 416 means what we have is already the whole file
                var r = we.Response as HttpWebResponse;
                // After a 416 the part file is removed, so the retry in Download starts from zero
                // instead of asking for the same bad range again.
                if (r != null && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    try { File.Delete(part); } catch { }
                }
                // The error answer is closed first, or it keeps its pooled connection.
                if (r != null) r.Close();
                // Rethrown so Download counts the attempt and retries after its back-off.
                throw;
            }

            using (resp)
            {
                bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                // A 200 reply carries the whole body, so appending it to the old bytes would
                // double them. Only a 206 reply keeps the existing part and appends.
                if (!partial) have = 0;                 // server ignored Range — start over

                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(part, partial ? FileMode.Append : FileMode.Create,
                                                FileAccess.Write, FileShare.None, 1 << 20))
                {
                    var buf = new byte[1 << 20];
                    long total = have, start = have;
                    var sw = Stopwatch.StartNew();
                    double last = -1;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (Cancel) throw new OperationCanceledException();
                        dst.Write(buf, 0, n);
                        total += n;

                        double now = sw.Elapsed.TotalSeconds;
                        if (now - last >= 0.25)         // four times a second is plenty
                        {
                            last = now;
                            double speed = now > 0 ? (total - start) / now : 0;
                            Report(new Progress
                            {
                                Busy = true,
                                Label = "Downloading " + title,
                                Detail = Theme.Size(total) + " of " + Theme.Size(size)
                                         + " · " + Theme.Size(speed) + "/s"
                                         + (count > 1 ? " · file " + index + " of " + count : ""),
                                Value = size > 0 ? (double)total / size : 0
                            });
                        }
                    }
                }
            }
        }

        public string TempFolder
        {
            get
            {
                string d = Path.Combine(Game.Folder, "dorteria-downloads");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        static string PartName(string url)
        {
            // The part file name is the URL with its slashes, and any other character a file name
            // can't hold (an absolute URL's colon), flattened, so the same URL always maps to the
            // same part file and a later run can resume it.
            foreach (char c in Path.GetInvalidFileNameChars()) url = url.Replace(c, '_');
            return url.Replace('/', '_').Replace('\\', '_') + ".part";
        }

        /// <summary>
        /// Download everything in Todo, verify it, and install it. Returns how many failed.
        /// Every file is KEPT the moment it is verified — a cancel always saves progress.
        /// </summary>
        public int Apply(out bool changed, List<string> errors)
        {
            changed = false;
            int failed = 0;
            string exe = Program.ExePath;

            // The launcher updates ITSELF first. Once the new exe is in place we stop, and the
            // new launcher is what finishes the job.
            var ordered = new List<FileEntry>();
            foreach (var f in Todo) if (IsSelf(f)) ordered.Add(f);
            foreach (var f in Todo) if (!IsSelf(f)) ordered.Add(f);

            int i = 0;
            var done = new List<FileEntry>();
            foreach (var f in ordered)
            {
                i++;
                if (Cancel) break;

                string part = Path.Combine(TempFolder, PartName(f.Url));
                try
                {
                    Download(f.Url, f.Sha256, f.Size, part,
                             f.Title != "" ? f.Title : Path.GetFileName(f.Dest), i, ordered.Count);

                    string path = Game.PathOf(f.Dest);
                    if (f.IsZip)
                    {
                        // Extract over the existing top folder, which is replaced whole.
                        string top = Path.Combine(path, f.Folder);
                        Directory.CreateDirectory(path);
                        // The zip's top folder is deleted first, so files the new zip no longer
                        // contains don't linger. ExtractInto on its own only merges.
                        if (Directory.Exists(top)) Directory.Delete(top, true);
                        ExtractInto(part, path);
                        File.Delete(part);
                        // Zip state is recorded under its key. The state entry under its Dest path
                        // is removed.
                        State.Set(f.Key, f.Sha256, -1, 0);       // trust by hash next time
                        State.Remove(f.Dest);
                    }
                    else
                    {
                        if (IsSelf(f))
                        {
                            // A running exe cannot be overwritten, but Windows will let it be
                            // RENAMED. Move ourselves aside and put the new one in our place;
                            // the caller starts it.
                            string old = exe + ".old";
                            // Only one .old copy is kept. Any earlier one is deleted first,
                            // because File.Move fails if the target exists.
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(exe, old);
                            File.Move(part, exe);
                            var fi = new FileInfo(exe);
                            State.Set(f.Key, f.Sha256, fi.Length, fi.LastWriteTimeUtc.Ticks);
                            State.Save();
                            SelfUpdatedTo = exe;
                            return 0;
                        }

                        string dir = Path.GetDirectoryName(path);
                        Directory.CreateDirectory(dir);
                        // File.Move won't overwrite, so the old copy is removed first.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(part, path);
                        var fi2 = new FileInfo(path);
                        State.Set(f.Key, f.Sha256, fi2.Length, fi2.LastWriteTimeUtc.Ticks);
                    }

                    changed = true;
                    done.Add(f);
                    State.Save();     // every file survives a cancel or a crash
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    failed++;
                    errors.Add(e.GetBaseException().Message);
                }
            }
            foreach (var f in done) Todo.Remove(f);

            // Removals happen last.
            foreach (var path in RemoveTodo)
            {
                // Each failed delete is skipped on its own and doesn't count toward the failure
                // total.
                try { File.Delete(path); changed = true; } catch { }
            }
            RemoveTodo.Clear();

            // Remove the download folder once it is empty.
            try
            {
                string tmp = Path.Combine(Game.Folder, "dorteria-downloads");
                if (Directory.Exists(tmp) && Directory.GetFileSystemEntries(tmp).Length == 0)
                    Directory.Delete(tmp);
            }
            catch { }

            return failed;
        }

        /// <summary>Is this manifest entry our own executable?</summary>
        bool IsSelf(FileEntry f)
        {
            string path = Game.PathOf(f.Dest);
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Program.ExePath),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unzip into a folder, merging: this adds new files and replaces same-named ones,
        /// and never touches anything else in the folder.
        /// </summary>
        public static void ExtractInto(string zip, string folder)
        {
            char sep = Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(folder).TrimEnd(sep) + sep;

            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var e in archive.Entries)
                {
                    // Refuse a path that climbs out of the target ("..\..\foo") or is rooted.
                    string path = Path.GetFullPath(Path.Combine(root,
                        e.FullName.Replace('\\', '/').Replace('/', sep)));
                    // A resolved path outside root is skipped silently. The trailing separator on
                    // root stops a sibling folder like "folderX" from passing the prefix test.
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

                    // Directory entries create their folder and carry no data.
                    if (e.FullName.EndsWith("/") || e.Name == "")
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    e.ExtractToFile(path, true);
                }
            }
        }

        /// <summary>Install an optional package, and everything it needs first.</summary>
        public void InstallCatalog(CatalogEntry c, HashSet<string> seen)
        {
            if (seen == null) seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // "seen" is shared across the whole recursion, so each package is visited at most once
            // and a dependency cycle ends.
            if (!seen.Add(c.Id)) return;                        // already handled, or a loop

            // a dependency is installed first, so nothing is ever half-present
            foreach (string req in c.Requires)
            {
                var dep = Manifest.Find(req);
                // Dependencies that can't be found in the manifest are skipped.
                if (dep != null && !Addons.CatalogInstalled(Game, dep)) InstallCatalog(dep, seen);
            }

            string part = Path.Combine(TempFolder, PartName(c.Url));
            Download(c.Url, c.Sha256, c.Size, part, c.Title, 1, 1);

            Directory.CreateDirectory(Game.AddOns);
            // a reinstall or an update replaces the package's own folders
            foreach (string folder in c.Folders)
            {
                string path = Path.Combine(Game.AddOns, folder);
                // Only the package's listed folders are cleared. Other content in AddOns is left
                // alone.
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            ExtractInto(part, Game.AddOns);
            File.Delete(part);

            State.Set("catalog/" + c.Id, c.Sha256, -1, 0);
            State.Save();
        }
    }
}
