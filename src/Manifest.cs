/*
 * Turns the server's manifest JSON into the lists of files, paths to remove, catalog entries and
 * exe styles, and looks up catalog entries by id. Hashes are lowercased as they are read, and a
 * file without a key takes its destination path as its key.
 */
using System;
using System.Collections.Generic;

namespace Dorteria
{
    /// <summary>The download server's manifest.json: what the game folder must hold.</summary>
    class Manifest
    {
        /// <summary>
        /// Files, Catalog and ExeStyles start empty, and Parse only appends to them; Parse replaces
        /// Remove outright.
        /// </summary>
        public List<FileEntry> Files = new List<FileEntry>();
        public List<string> Remove = new List<string>();
        public List<CatalogEntry> Catalog = new List<CatalogEntry>();
        public List<ExeStyle> ExeStyles = new List<ExeStyle>();

        public static Manifest Parse(string text)
        {
            Dictionary<string, object> d = Json.Parse(text);
            Manifest m = new Manifest();
            foreach (Dictionary<string, object> f in Json.Objs(d, "files"))
            {
                // An empty or absent key falls back to dest, so {"dest":"Data/{locale}/x"} gets
                // the key "Data/{locale}/x".
                string dest = Json.Str(f, "dest"), key = Json.Str(f, "key");
                m.Files.Add(new FileEntry
                {
                    Key = key != "" ? key : dest, Dest = dest, Url = Json.Str(f, "url"),
                    Sha256 = Json.Str(f, "sha256").ToLowerInvariant(), Size = Json.Long(f, "size"),
                    Edition = Json.Str(f, "edition"), Title = Json.Str(f, "title"),
                    IsZip = Json.Bool(f, "zip"), Folder = Json.Str(f, "folder")
                });
            }
            m.Remove = Json.Strs(d, "remove");
            foreach (Dictionary<string, object> c in Json.Objs(d, "catalog"))
            {
                m.Catalog.Add(new CatalogEntry
                {
                    Id = Json.Str(c, "id"), Title = Json.Str(c, "title"), Notes = Json.Str(c, "notes"),
                    Url = Json.Str(c, "url"), Sha256 = Json.Str(c, "sha256").ToLowerInvariant(),
                    Size = Json.Long(c, "size"), Requires = Json.Strs(c, "requires"), Folders = Json.Strs(c, "folders")
                });
            }
            foreach (Dictionary<string, object> s in Json.Objs(d, "exeStyles")) m.ExeStyles.Add(ExeStyle.From(s));
            return m;
        }

        /// <summary>The catalog entry with this id, or null.</summary>
        public CatalogEntry Find(string id)
        {
            // Case-insensitive, and the first match wins, so with duplicate ids only the earliest
            // entry can be found.
            foreach (CatalogEntry c in Catalog)
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
    }
}
