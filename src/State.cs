using System.Collections.Generic;
using System.IO;

namespace Dorteria
{
    /// <summary>
    /// The files verified so far, kept in the game folder: key -> {"sha256", "size", "ticks"}.
    /// </summary>
    class State
    {
        readonly string path;
        readonly Dictionary<string, object> files;

        public State(Game g)
        {
            path = Path.Combine(g.Folder, "dorteria-state.json");
            // A missing or broken record only costs a full check.
            try { files = Json.Parse(File.ReadAllText(path)); }
            catch { files = new Dictionary<string, object>(); }
        }

        public Dictionary<string, object> Get(string key) { return Json.Obj(files, key); }

        public void Set(string key, string sha256, long size, long ticks)
        {
            files[key] = new Dictionary<string, object> { { "sha256", sha256 }, { "size", size }, { "ticks", ticks } };
        }

        public void Remove(string key) { files.Remove(key); }

        public void Save()
        {
            // Like Settings.Save: a record that can't be written is checked again next time.
            try { File.WriteAllText(path, Json.Write(files)); }
            catch { }
        }
    }
}
