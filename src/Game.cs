using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Dorteria
{
    /// <summary>
    /// The game's folder and the places inside it the launcher works on.
    /// </summary>
    class Game
    {
        public readonly string Folder, AddOns, Wtf, Locale;

        /// <summary>The game's language edition: the manifest's files for it are kept.</summary>
        public string Edition { get { return Locale; } }

        public Game(string folder)
        {
            // No folder set means the launcher's own, since it updates itself inside the game.
            Folder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.GetDirectoryName(Program.ExePath) : folder);
            AddOns = Path.Combine(Folder, "Interface", "AddOns");
            Wtf = Path.Combine(Folder, "WTF");
            Locale = "enUS";
            string data = Path.Combine(Folder, "Data");
            if (!Directory.Exists(data)) return;
            string[] dirs = Directory.GetDirectories(data);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string d in dirs)
            {
                // A locale folder is named like enUS or deDE.
                if (Regex.IsMatch(Path.GetFileName(d), "^[a-z]{2}[A-Z]{2}$")) { Locale = Path.GetFileName(d); return; }
            }
        }

        /// <summary>A manifest path ("Data/{locale}/x") in this game's folder.</summary>
        public string PathOf(string rel)
        {
            return Path.Combine(Folder, rel.Replace("{locale}", Locale).Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
