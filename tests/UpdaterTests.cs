using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dorteria.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Starts the demo server before loading the manifest; deep hashes files, while the quick
        /// check trusts a file whose recorded time still matches.
        /// </summary>
        static Updater Checked(string folder, bool deep)
        {
            Demo.Start();
            Updater u = new Updater(new Game(folder));
            u.LoadManifest();
            u.Check(deep);
            return u;
        }

        static int Apply(Updater u, List<string> errors)
        {
            bool changed;
            // The return value counts failed entries; the refused-hash test gets 1 with one
            // message.
            return u.Apply(out changed, errors);
        }

        /// <summary>
        /// A folder after a full apply with no failures.
        /// </summary>
        static string Updated()
        {
            string dir = Temp.Folder();
            Assert.Equal(0, Apply(Checked(dir, false), new List<string>()));
            return dir;
        }

        [Fact]
        public void AnEmptyFolderGetsAllAndItsOwnEditionThenHasNothingToDo()
        {
            string dir = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            // A stale file that apply must delete.
            File.WriteAllText(Path.Combine(dir, "Data", "patch-old.MPQ"), "old");
            Updater u = Checked(dir, false);
            // Only entries for this folder's edition are queued, so no deDE folder appears
            // afterwards.
            Assert.Equal(new[] { "Realm list", "Game data", "English texts", "Dorteria UI" }, u.Todo.ConvertAll(f => f.Title));

            List<string> errors = new List<string>();
            Assert.Equal(0, Apply(u, errors));
            Assert.Empty(errors);
            Assert.Equal("set realmlist 127.0.0.1\n", File.ReadAllText(Path.Combine(dir, "Data", "enUS", "realmlist.wtf")));
            Assert.True(File.Exists(Path.Combine(dir, "Interface", "AddOns", "DorteriaUI", "DorteriaUI.toc")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Data", "deDE")));
            Assert.False(File.Exists(Path.Combine(dir, "Data", "patch-old.MPQ")));
            // The download folder is gone once apply ends.
            Assert.False(Directory.Exists(Path.Combine(dir, "dorteria-downloads")));

            // A second quick check after apply finds nothing to fetch or remove.
            Updater again = Checked(dir, false);
            Assert.Empty(again.Todo);
            Assert.Empty(again.RemoveTodo);
        }

        [Fact]
        public void RepairHashesAFileTheQuickCheckTrusts()
        {
            string dir = Updated();
            string path = Path.Combine(dir, "Data", "common.MPQ");
            // A whole second survives setting the time again; the quick check records it.
            DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, time);
            Assert.Empty(Checked(dir, false).Todo);
            byte[] bytes = File.ReadAllBytes(path);
            // Flipping one bit keeps the length, so size and time still match what was recorded.
            bytes[0] ^= 1;
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTimeUtc(path, time);

            Assert.Empty(Checked(dir, false).Todo);
            Assert.Equal("Game data", Assert.Single(Checked(dir, true).Todo).Title);
        }

        [Fact]
        public void ADownloadWithTheWrongHashIsRefused()
        {
            string dir = Temp.Folder();
            Updater u = Checked(dir, false);
            FileEntry realm = u.Todo.Find(f => f.Title == "Realm list");
            // A hash no download can match.
            realm.Sha256 = new string('0', 64);
            u.Todo = new List<FileEntry> { realm };

            List<string> errors = new List<string>();
            Assert.Equal(1, Apply(u, errors));
            Assert.Contains("damaged", Assert.Single(errors));
            // A refused download leaves nothing at its destination.
            Assert.False(File.Exists(Path.Combine(dir, "Data", "enUS", "realmlist.wtf")));
        }

        [Fact]
        public void TheLauncherUpdatesItselfFirstAndHandsOver()
        {
            // Program.ExePath is static, so it is put back in finally for the other tests.
            string dir = Temp.Folder(), exe = Path.Combine(dir, "Dorteria Launcher.exe"), was = Program.ExePath;
            File.WriteAllText(exe, "old launcher");
            Program.ExePath = exe;
            try
            {
                Demo.Start();
                Updater u = new Updater(new Game(dir));
                u.LoadManifest();
                FileEntry realm = u.Manifest.Files[0];
                // The launcher entry reuses the realm list download, so the new launcher's content
                // is known.
                u.Manifest.Files.Add(new FileEntry { Key = "launcher", Dest = "Dorteria Launcher.exe", Url = realm.Url,
                    Sha256 = realm.Sha256, Size = realm.Size, Edition = "all", Title = "Launcher", Folder = "" });
                u.Check(false);

                Assert.Equal(0, Apply(u, new List<string>()));
                Assert.Equal(exe, u.SelfUpdatedTo);
                // The running exe is kept under ".old" before the new one takes its name.
                Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
                Assert.Equal("set realmlist 127.0.0.1\n", File.ReadAllText(exe));
                // The rest is left to the new launcher.
                Assert.False(Directory.Exists(Path.Combine(dir, "Data")));
            }
            finally { Program.ExePath = was; }
        }
    }
}
