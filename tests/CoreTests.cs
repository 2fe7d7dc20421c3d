using System.IO;
using Xunit;

namespace Dorteria.Tests
{
    public class CoreTests
    {
        [Fact]
        public void GameFindsItsLocaleAndPlacesManifestPaths()
        {
            string dir = Temp.Folder();
            // A folder with no locale folder under Data reads as "enUS".
            Assert.Equal("enUS", new Game(dir).Locale);

            Directory.CreateDirectory(Path.Combine(dir, "Data", "deDE"));
            // "Patches" sits beside "deDE" and the locale still reads "deDE", so not every folder
            // under Data counts as a locale.
            Directory.CreateDirectory(Path.Combine(dir, "Data", "Patches"));
            Game g = new Game(dir);
            Assert.Equal("deDE", g.Locale);
            Assert.Equal("deDE", g.Edition);
            // "{locale}" becomes the found locale, and the manifest's forward slashes become the
            // platform's separators.
            Assert.Equal(Path.Combine(dir, "Data", "deDE", "realmlist.wtf"), g.PathOf("Data/{locale}/realmlist.wtf"));
        }

        [Fact]
        public void StateIsSavedAndReadBackAndABrokenFileReadsEmpty()
        {
            Game g = new Game(Temp.Folder());
            State s = new State(g);
            s.Set("a.txt", "ab12", 24, 638000000000000000);
            s.Set("b.txt", "cd34", 1, 2);
            // A removed entry must not survive Save.
            s.Remove("b.txt");
            s.Save();

            State back = new State(g);
            Assert.Equal("ab12", Json.Str(back.Get("a.txt"), "sha256"));
            Assert.Equal(638000000000000000, Json.Long(back.Get("a.txt"), "ticks"));
            Assert.Null(back.Get("b.txt"));

            // A state file that isn't JSON reads as empty rather than throwing.
            File.WriteAllText(Path.Combine(g.Folder, "dorteria-state.json"), "{ not json");
            Assert.Null(new State(g).Get("a.txt"));
        }

        [Fact]
        public void ManifestParsesFilesZipsAndTheCatalog()
        {
            Manifest m = Manifest.Parse(@"{""files"":[
                {""dest"":""Data/{locale}/realmlist.wtf"",""url"":""files/realmlist.wtf"",""sha256"":""ABCD"",""size"":24,""edition"":""all""},
                {""key"":""ui"",""dest"":""Interface/AddOns"",""url"":""ui.zip"",""zip"":true,""folder"":""DorteriaUI"",""edition"":""enUS""}],
                ""remove"":[""Data/patch-old.MPQ""],
                ""catalog"":[{""id"":""questlog"",""title"":""Quest Log"",""requires"":[""libs""],""folders"":[""QuestLog""]},{""id"":""libs""}],
                ""exeStyles"":[{""key"":""classic"",""name"":""Classic"",""sha256"":""EF""}]}");

            // A file entry without "key" takes its dest as key, and hashes are lowercased on
            // parse.
            Assert.Equal("Data/{locale}/realmlist.wtf", m.Files[0].Key);
            Assert.Equal("abcd", m.Files[0].Sha256);
            Assert.False(m.Files[0].IsZip);
            Assert.Equal("ui", m.Files[1].Key);
            Assert.True(m.Files[1].IsZip);
            Assert.Equal("DorteriaUI", m.Files[1].Folder);
            Assert.Equal(new[] { "Data/patch-old.MPQ" }, m.Remove);
            Assert.Equal(new[] { "libs" }, m.Find("questlog").Requires);
            Assert.Equal(new[] { "QuestLog" }, m.Find("questlog").Folders);
            // An unknown catalog id gives null.
            Assert.Null(m.Find("nothing"));
            Assert.Equal("ef", m.ExeStyles[0].Sha256);
        }
    }
}
