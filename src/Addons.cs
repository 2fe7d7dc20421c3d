using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Dorteria
{
    internal class AddonInfo
    {
        public string Folder, Title, Notes, Version;
        public List<string> Deps = new List<string>();
        public string Path;                  // the folder on disk
        public long Bytes;
        public bool Server;                   // shipped in the server Addons zip
        public bool On = true;
    }

    /*
     * The add-on manager's reason to exist: which add-ons are on, how heavy
     * they are, and what each one needs. All of that is already written down
     * inside the folders.
     */
    internal static class Addons
    {
        /// <summary>
        /// Matches inline colour codes, a |c with eight hex digits and the closing |r, so titles
        /// read as plain text.
        /// </summary>
        static readonly Regex Color = new Regex(@"\|c[0-9a-fA-F]{8}|\|r", RegexOptions.Compiled);

        /// <summary>
        /// Null comes back as an empty string.
        /// </summary>
        public static string Clean(string s) { return Color.Replace(s ?? "", "").Trim(); }

        // ---- .toc -------------------------------------------------------

        public static Dictionary<string, string> ReadToc(string path)
        {
            Dictionary<string, string> field = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    // the first definition of a field wins.
                    Match m = Regex.Match(raw, @"^##\s*([\w-]+)\s*:\s*(.*)$");
                    if (m.Success && !field.ContainsKey(m.Groups[1].Value)) field[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                }
            }
            catch { }
            return field;
        }

        static string TocOf(string folder)
        {
            // A toc named after its folder is preferred. Otherwise it takes whichever .toc
            // GetFiles lists first, and that order isn't guaranteed.
            string named = Path.Combine(folder, Path.GetFileName(folder) + ".toc");
            if (File.Exists(named)) return named;
            string[] any = Directory.GetFiles(folder, "*.toc");
            return any.Length > 0 ? any[0] : null;
        }

        static long FolderBytes(string folder)
        {
            long total = 0;
            // A failure stops the counting and keeps the total so far, or 0 if the listing itself
            // fails.
            try { foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length; }
            catch { }
            return total;
        }

        // ---- the lists --------------------------------------------------

        public static List<AddonInfo> Scan(Game g, HashSet<string> serverFolders)
        {
            List<AddonInfo> all = new List<AddonInfo>();
            if (!Directory.Exists(g.AddOns)) return all;
            Dictionary<string, bool> enabled = ReadEnabled(g);

            foreach (string dir in Directory.GetDirectories(g.AddOns))
            {
                string folder = Path.GetFileName(dir);
                // The game's own interface folders are skipped, and so is any folder without a toc.
                if (folder.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase)) continue;
                string toc = TocOf(dir);
                if (toc == null) continue;
                Dictionary<string, string> f = ReadToc(toc);
                AddonInfo a = new AddonInfo();
                a.Folder = folder;
                a.Path = dir;
                string v;
                // A title that is empty once colour codes are stripped falls back to the folder
                // name.
                a.Title = f.TryGetValue("Title", out v) && Clean(v) != "" ? Clean(v) : folder;
                a.Notes = f.TryGetValue("Notes", out v) ? Clean(v) : "";
                a.Version = f.TryGetValue("Version", out v) ? Clean(v) : "";
                // All three dependency keys are merged, so a name listed under two keys appears
                // twice.
                foreach (string key in new string[] { "Dependencies", "RequiredDeps", "Dep" })
                {
                    if (!f.TryGetValue(key, out v)) continue;
                    foreach (string d in v.Split(new char[] { ',' }))
                        if (d.Trim() != "") a.Deps.Add(d.Trim());
                }
                a.Server = serverFolders.Contains(folder);
                a.On = !enabled.TryGetValue(folder, out bool e) ? true : e;   // a folder with no line yet loads
                all.Add(a);
            }
            // Server add-ons come first, then the rest by title, ignoring case.
            all.Sort(delegate (AddonInfo x, AddonInfo y)
            {
                if (x.Server != y.Server) return x.Server ? -1 : 1;
                return string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase);
            });
            return all;
        }

        /// <summary>
        /// Walks every file under each add-on; Bytes stays 0 until this is called.
        /// </summary>
        public static void FillSizes(List<AddonInfo> list)
        {
            foreach (AddonInfo a in list) a.Bytes = FolderBytes(a.Path);
        }

        // ---- AddOns.txt, per character ---------------------------------
        //
        // The client is told which add-ons to run by one file per character:
        // WTF\Account\<account>\<realm>\<name>\AddOns.txt, lines of
        // "Word: enabled"/"Word: disabled".  No line = enabled.

        public static List<string> CharacterFiles(Game g)
        {
            List<string> found = new List<string>();
            string account = Path.Combine(g.Wtf, "Account");
            if (!Directory.Exists(account)) return found;
            foreach (string acct in Directory.GetDirectories(account))
            foreach (string realm in Directory.GetDirectories(acct))
            {
                // A SavedVariables folder is skipped at both levels, so only character folders
                // remain.
                if (Path.GetFileName(realm).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string name in Directory.GetDirectories(realm))
                {
                    if (Path.GetFileName(name).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase)) continue;
                    // The path is listed even when that character has no AddOns.txt yet.
                    found.Add(Path.Combine(name, "AddOns.txt"));
                }
            }
            return found;
        }

        // One answer for all characters: an add-on is off only when every
        // character's file says it is disabled; any other character keeps it on.
        static Dictionary<string, bool> ReadEnabled(Game g)
        {
            Dictionary<string, int> disabledCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<string> files = CharacterFiles(g);
            foreach (string f in files)
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f))
                    {
                        // The last colon splits the name from the state, so a name containing a
                        // colon survives. Lines with no colon, or with a leading one, are skipped.
                        int at = line.LastIndexOf(':');
                        if (at <= 0) continue;
                        string name = line.Substring(0, at).Trim();
                        if (!line.Substring(at + 1).Trim().Equals("disabled", StringComparison.OrdinalIgnoreCase)) continue;
                        disabledCount.TryGetValue(name, out int n);
                        disabledCount[name] = n + 1;
                    }
            Dictionary<string, bool> onOff = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // A name is off only if its disabled count reaches the number of character files,
            // missing files included. Disabled for 2 of 3 characters, it stays on. Names never
            // disabled are absent here and load by default.
            foreach (KeyValuePair<string, int> kv in disabledCount) onOff[kv.Key] = kv.Value < files.Count;
            return onOff;
        }

        // One folder, or a whole collection at once, on every character.
        public static bool SetEnabled(Game g, IEnumerable<string> names, bool on)
        {
            List<string> files = CharacterFiles(g);
            // With no character folder, nothing is written and false is returned.
            if (files.Count == 0) return false;            // nobody has logged in yet
            foreach (string f in files)
            {
                List<string> lines = File.Exists(f) ? new List<string>(File.ReadAllLines(f)) : new List<string>();
                foreach (string name in names)
                {
                    string want = name + ": " + (on ? "enabled" : "disabled"), replaced = null;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        int at = lines[i].LastIndexOf(':');
                        // Every line for this name is rewritten, duplicates included; a name with
                        // no line is appended.
                        if (at > 0 && lines[i].Substring(0, at).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                            { lines[i] = want; replaced = want; }
                    }
                    if (replaced == null) lines.Add(want);
                }
                // UTF-8 without a byte-order mark, so the first line begins with the add-on name.
                File.WriteAllLines(f, lines.ToArray(), new UTF8Encoding(false));
            }
            return true;
        }

        // ---- installing -------------------------------------------------

        /// <summary>
        /// Unpack a zip under AddOns. Wrapper folders are optional (up to four
        /// deep), so we accept any folder that holds a toc named after it.
        /// </summary>
        public static List<string> InstallZip(Game g, string zip)
        {
            // A fresh folder per call keeps two installs from mixing their files.
            string staging = Path.Combine(Path.GetTempPath(), "dorteria-addon-" + Guid.NewGuid().ToString("N"));
            var installed = new List<string>();
            try
            {
                Directory.CreateDirectory(staging);
                Updater.ExtractInto(zip, staging);
                var folders = new List<string>();
                Find(staging, folders, 0);
                Directory.CreateDirectory(g.AddOns);
                foreach (string f in folders)
                {
                    string name = Path.GetFileName(f);
                    string to = Path.Combine(g.AddOns, name);
                    // The old folder goes first, so files dropped from the new version don't
                    // linger.
                    if (Directory.Exists(to)) Directory.Delete(to, true);
                    CopyFolder(f, to);
                    installed.Add(name);
                }
            }
            finally { try { Directory.Delete(staging, true); } catch { } }
            return installed;
        }

        static void Find(string dir, List<string> found, int depth)
        {
            // Only folders one to four levels below staging are examined.
            if (depth > 4) return;
            string name = Path.GetFileName(dir);
            // The staging root never counts, and a match stops the descent, so an add-on nested
            // inside another is copied with it rather than on its own.
            if (depth > 0 && File.Exists(Path.Combine(dir, name + ".toc"))) { found.Add(dir); return; }
            foreach (string sub in Directory.GetDirectories(dir)) Find(sub, found, depth + 1);
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>A catalog entry counts as installed only when every folder from its zip is there.</summary>
        public static bool CatalogInstalled(Game g, CatalogEntry c)
        {
            // An entry with no folders counts as installed.
            foreach (string f in c.Folders)
                if (!Directory.Exists(Path.Combine(g.AddOns, f))) return false;
            return true;
        }

        /// <summary>
        /// Back up WTF to one zip: the configurations and SavedVariables are the
        /// part nobody can buy back. Returns the path of the zip.
        /// </summary>
        public static string BackupSettings(Game g)
        {
            if (!Directory.Exists(g.Wtf)) throw new DirectoryNotFoundException("There is no WTF folder yet: log in once first.");
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Dorteria backups");
            Directory.CreateDirectory(dir);
            // Named to the minute, so a second backup in the same minute replaces the first, since
            // CreateFromDirectory refuses an existing file.
            string zip = Path.Combine(dir, "WTF " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".zip");
            if (File.Exists(zip)) File.Delete(zip);
            // Inside the zip, entries sit under the WTF folder's own name.
            ZipFile.CreateFromDirectory(g.Wtf, zip, CompressionLevel.Optimal, true);
            return zip;
        }
    }

}
