using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Dorteria.Tests
{
    public class AddonsTests
    {
        static void AddOn(Game g, string folder, string toc)
        {
            Directory.CreateDirectory(Path.Combine(g.AddOns, folder));
            if (toc != null) File.WriteAllText(Path.Combine(g.AddOns, folder, folder + ".toc"), toc);
        }

        static string Character(Game g, string name)
        {
            // A character's add-on switches live at
            // WTF/Account/<account>/<realm>/<character>/AddOns.txt.
            string dir = Path.Combine(g.Wtf, "Account", "PLAYER", "Dorteria", name);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "AddOns.txt");
        }

        [Fact]
        public void ScanReadsTheTocsAndPutsTheServersAddOnsFirst()
        {
            Game g = new Game(Temp.Folder());
            // The color codes are stripped and the first Title line wins, so this reads "Zeta
            // Bars".
            AddOn(g, "Zeta", "## Title: |cff00ff00Zeta|r Bars\n## Notes: Bars.\n## Version: 2.0\n## Title: Second\n");
            // A title that is empty once its codes are stripped falls back to the folder name.
            AddOn(g, "Alpha", "## Title: |cffffffff|r\n");
            AddOn(g, "Server", "## Title: Server UI\n");
            AddOn(g, "Blizzard_AuctionUI", "## Title: Auction\n");
            AddOn(g, "NoToc", null);

            List<AddonInfo> list = Addons.Scan(g, new HashSet<string> { "Server" });
            // Server add-ons come first, then the rest by title; Blizzard_ folders and folders
            // without a .toc are left out.
            Assert.Equal(new[] { "Server UI", "Alpha", "Zeta Bars" }, list.ConvertAll(a => a.Title));
            Assert.True(list[0].Server);
            Assert.Equal("Bars.", list[2].Notes);
            Assert.Equal("2.0", list[2].Version);
        }

        [Fact]
        public void AnAddOnIsOffOnlyWhenEveryCharacterSaysSo()
        {
            Game g = new Game(Temp.Folder());
            AddOn(g, "Bars", "## Title: Bars\n");
            HashSet<string> none = new HashSet<string>();
            // With no character yet there is nowhere to write, so this fails.
            Assert.False(Addons.SetEnabled(g, new[] { "Bars" }, false));

            string hero = Character(g, "Hero"), alt = Character(g, "Alt");
            Assert.True(Addons.SetEnabled(g, new[] { "Bars" }, false));
            // Writing happens only to characters that had a file; alt had none yet.
            Assert.Equal(new[] { "Bars: disabled" }, File.ReadAllLines(hero));
            Assert.False(Addons.Scan(g, none)[0].On);

            File.WriteAllText(alt, "Bars: enabled\n");
            // One character with the add-on on is enough to show it on.
            Assert.True(Addons.Scan(g, none)[0].On);
        }

        [Fact]
        public void AZipInstallsTheAddOnsInsideItsWrapperFolder()
        {
            Game g = new Game(Temp.Folder());
            string zip = Path.Combine(Temp.Folder(), "pack.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string name in new[] { "Pack-1.0/Bars/Bars.toc", "Pack-1.0/Bars/media/bar.tga", "Pack-1.0/readme.txt" })
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(name).Open())) w.Write("## Title: Bars");

            // The wrapper folder is unwrapped and loose files at its root, such as the readme, are
            // skipped.
            Assert.Equal(new[] { "Bars" }, Addons.InstallZip(g, zip));
            Assert.True(File.Exists(Path.Combine(g.AddOns, "Bars", "media", "bar.tga")));
            Assert.False(Directory.Exists(Path.Combine(g.AddOns, "Pack-1.0")));
        }

        [Fact]
        public void ACatalogPackageInstallsWhatItRequiresFirst()
        {
            Demo.Start();
            Updater u = new Updater(new Game(Temp.Folder()));
            u.LoadManifest();
            List<string> downloads = new List<string>();
            u.Report = delegate(Progress p) { if (!downloads.Contains(p.Label)) downloads.Add(p.Label); };

            u.InstallCatalog(u.Manifest.Find("questlog"), null);
            // A package's requirements download before the package itself.
            Assert.Equal(new[] { "Downloading Dorteria Libraries", "Downloading Quest Log" }, downloads);
            Assert.True(Addons.CatalogInstalled(u.Game, u.Manifest.Find("libs")));
            Assert.True(Addons.CatalogInstalled(u.Game, u.Manifest.Find("questlog")));
        }

        [Fact]
        public void TheSettingsAreBackedUpAsAZipOfWtf()
        {
            Game g = new Game(Temp.Folder());
            // With no WTF folder there is nothing to back up.
            Assert.Throws<DirectoryNotFoundException>(() => Addons.BackupSettings(g));

            Character(g, "Hero");
            File.WriteAllText(Path.Combine(g.Wtf, "Config.wtf"), "SET realmName Dorteria");
            string zip = Addons.BackupSettings(g);
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(zip))
                    Assert.Contains(z.Entries, e => e.FullName.Replace('\\', '/') == "WTF/Config.wtf");
            }
            finally { File.Delete(zip); }
        }
    }
}
