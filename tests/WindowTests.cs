/*
 * These xUnit tests drive the launcher window as a player would. They build a LauncherForm, click
 * its tabs, buttons and toggles, then check its labels, the files it writes under the game folder
 * and the launcher's ApplicationData folder, and the saved settings. Window writes a Settings file
 * naming the game folder before it builds the form. Tests that need the manifest, the exe styles
 * or the account site call Demo.Start first. Work that finishes after a click is awaited with
 * Temp.Until before anything is asserted. Some tests call Temp.Folder even when they don't use its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Dorteria.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Saves CloseOnPlay as false along with the folder. The settings test depends on this: one
        /// click on closeOnPlay then has to read back as true.
        /// </summary>
        static LauncherForm Window(string game)
        {
            new Settings { GameFolder = game, CloseOnPlay = false }.Save();
            LauncherForm form = new LauncherForm();
            // Work comes back to the window through BeginInvoke, which needs its handle.
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            return form;
        }

        /// <summary>A click as the player makes it; a Toggle has no public one.</summary>
        static void Click(Control c)
        {
            // OnClick is protected on Control, so it is found with NonPublic | Instance and
            // invoked by reflection, which raises the control's Click handlers. If the lookup
            // finds nothing, Invoke is called on null and throws NullReferenceException.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void TheTabsSwitchThePages()
        {
            Temp.Folder();
            using (LauncherForm form = new LauncherForm())
            {
                // Later tests reach the pages by these indexes: 1 Add-ons, 2 Account, 3 Website, 4
                // Settings.
                Assert.Equal(new[] { "Play", "Add-ons", "Account", "Website", "Settings" },
                             form.tabs.ConvertAll(t => t.Text).ToArray());
                Assert.True(form.tabs[0].Selected);
                form.tabs[4].PerformClick();
                Assert.True(form.tabs[4].Selected);
                Assert.False(form.tabs[0].Selected);
            }
        }

        [Fact]
        public void PlayClearsTheCacheAndStartsTheGameInItsFolder()
        {
            string dir = Temp.Folder(), log = Path.Combine(dir, "played.log");
            using (LauncherForm form = Window(dir))
            {
                Assert.Equal("Play", form.play.Text);
                // The folder has no game exe yet, so this first click must leave the "couldn't
                // start" note.
                form.play.PerformClick();
                Assert.StartsWith("The game couldn't start", form.playNote.Text);

                // The demo exe is copied under the file name the launcher starts, and a Cache
                // folder with a WDB subfolder is created so the click has something to delete.
                File.Copy(Demo.GameExe, Path.Combine(dir, "World of Dorteria.exe"));
                Directory.CreateDirectory(Path.Combine(dir, "Cache", "WDB"));
                form.play.PerformClick();
                Assert.False(Directory.Exists(Path.Combine(dir, "Cache")));
                // The started process writes played.log after the click has returned, so the test
                // polls for it. The log must contain the game folder's path.
                Temp.Until(() => File.Exists(log));
                Assert.Contains(dir, File.ReadAllText(log));
            }
        }

        [Fact]
        public void APickedExeStyleReplacesTheGameExe()
        {
            Demo.Start();
            using (LauncherForm form = Window(Temp.Folder()))
            {
                form.updater.LoadManifest();
                List<ExeStyle> styles = form.updater.Manifest.ExeStyles;
                // Installing styles[1] and then styles[0] shows that each install replaces the exe
                // already there. ExeStyle.Current must then report "frost" and afterwards
                // "classic".
                form.InstallExe(styles[1]);
                Assert.Equal("frost", ExeStyle.Current(form.game, styles).Key);
                form.InstallExe(styles[0]);
                Assert.Equal("classic", ExeStyle.Current(form.game, styles).Key);
            }
        }

        [Fact]
        public void ThePickerShowsThePicturesAlreadyInTheIconCache()
        {
            Temp.Folder();
            // The icon cache is filled by hand with two blank 8x8 PNGs named after the style keys,
            // "red.png" and "blue.png".
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorteria Launcher", "exe-icons");
            Directory.CreateDirectory(cache);
            List<ExeStyle> styles = new List<ExeStyle>();
            foreach (string key in new[] { "red", "blue" })
            {
                using (Bitmap picture = new Bitmap(8, 8)) picture.Save(Path.Combine(cache, key + ".png"));
                styles.Add(new ExeStyle { Key = key, Name = key });
            }
            using (ExePicker picker = new ExePicker(styles, null, false))
            {
                List<PictureBox> pictures = new List<PictureBox>();
                // Pictures sit three levels down (picker, grid, card), so each card's PictureBoxes
                // are collected. There is one per style.
                foreach (Control grid in picker.Controls)
                    foreach (Control card in grid.Controls) pictures.AddRange(card.Controls.OfType<PictureBox>());
                Assert.Equal(2, pictures.Count);
                // The images are assigned after the picker is built, so the test waits until every
                // box has one.
                Temp.Until(() => pictures.All(p => p.Image != null));
            }
        }

        [Fact]
        public void TheAddOnToggleWritesEveryCharactersAddOnsTxt()
        {
            string dir = Temp.Folder();
            Game g = new Game(dir);
            // A single add-on folder whose .toc gives the title Bars, so the list gets one row
            // with one Toggle.
            Directory.CreateDirectory(Path.Combine(g.AddOns, "Bars"));
            File.WriteAllText(Path.Combine(g.AddOns, "Bars", "Bars.toc"), "## Title: Bars\n");
            using (LauncherForm form = Window(dir))
            {
                form.tabs[1].PerformClick();
                Temp.Until(() => form.addonList.Controls.Count > 0);
                Toggle toggle = form.addonList.Controls[0].Controls.OfType<Toggle>().Single();

                // Nobody has logged in yet: the toggle goes back.
                Click(toggle);
                Assert.True(toggle.On);
                Assert.Contains("No character", form.addonNote.Text);

                // A character folder under Wtf/Account makes the next click take effect.
                string hero = Path.Combine(g.Wtf, "Account", "PLAYER", "Dorteria", "Hero");
                Directory.CreateDirectory(hero);
                Click(toggle);
                Assert.False(toggle.On);
                // After the click the toggle is off, and the character's AddOns.txt holds exactly
                // one line, "Bars: disabled".
                Assert.Equal(new[] { "Bars: disabled" }, File.ReadAllLines(Path.Combine(hero, "AddOns.txt")));
            }
        }

        [Fact]
        public void TheAccountPageLogsInStaysLoggedInForTheNextRunAndLogsOut()
        {
            Demo.Start();
            using (LauncherForm form = Window(Temp.Folder()))
            {
                form.account.Forget();
                form.tabs[2].PerformClick();
                // Waits until the account client holds a Csrf value, before anything is typed or
                // clicked.
                Temp.Until(() => form.account.Csrf != "");
                form.accountName.Box.Text = "demo";
                form.password.Box.Text = "wrong";
                form.logIn.PerformClick();
                Temp.Until(() => form.accountNote.Text != "");
                Assert.Equal("That account name or password is wrong.", form.accountNote.Text);

                form.password.Box.Text = "dorteria";
                form.logIn.PerformClick();
                // The demo account has three characters. The first reads "Level 60 Warrior" in the
                // color #C79C6E.
                Temp.Until(() => form.characters.Cells.Count == 3);
                Assert.Equal("demo", form.accountUser.Text);
                Assert.Equal("Level 60 Warrior", form.characters.Cells[0].Sub);
                Assert.Equal(ColorTranslator.FromHtml("#C79C6E"), form.characters.Cells[0].Color);
            }
            // A second window on a new folder must show "demo" without any log-in, so the log-in
            // outlives the first window.
            using (LauncherForm next = Window(Temp.Folder()))
            {
                next.tabs[2].PerformClick();
                Temp.Until(() => next.accountUser.Text == "demo");
                next.logOut.PerformClick();
                Temp.Until(() => next.accountUser.Text == "");
                Assert.Empty(next.characters.Cells);
            }
            // A fresh AccountClient gets an empty "user" from the site, which shows the log-out
            // took effect at the site as well as in the window.
            Assert.Equal("", Json.Str(new AccountClient { Website = Program.Website }.Get(""), "user"));
        }

        [Fact]
        public void TheWebsitePageUnpacksTheWebViewAndSaysWhyItCantShowTheSite()
        {
            // As Main does, before anything names a WebView2 type.
            WebRuntime.Hook();
            using (LauncherForm form = Window(Temp.Folder()))
            {
                form.tabs[3].PerformClick();
                // The page must show a label that starts with "The reason: " and an "Open in
                // browser" button.
                Assert.Contains(form.pages[3].Controls.OfType<NLabel>(), l => l.Text.StartsWith("The reason: "));
                Assert.Contains(form.pages[3].Controls.OfType<NButton>(), b => b.Text == "Open in browser");
            }
            Assert.EndsWith("1.0.2903.40", WebRuntime.Folder);
            // Each pair names an embedded resource and the file it is unpacked to. Matching
            // lengths show every file was written whole.
            string[][] files = { new[] { "webview2.core.dll", "Microsoft.Web.WebView2.Core.dll" },
                                 new[] { "webview2.winforms.dll", "Microsoft.Web.WebView2.WinForms.dll" },
                                 new[] { "webview2.loader.x64.dll", "WebView2Loader.dll" } };
            foreach (string[] f in files)
                Assert.Equal(Theme.Resource(f[0]).Length, new FileInfo(Path.Combine(WebRuntime.Folder, f[1])).Length);
        }

        [Fact]
        public void TheSettingsTogglesAreSavedAndAMissingKeyKeepsItsDefault()
        {
            using (LauncherForm form = Window(Temp.Folder()))
            {
                // Window saved CloseOnPlay as false, so this click makes it true. CheckOnOpen
                // reads false after one click, and ClearCache, which is never clicked, stays true.
                Click(form.closeOnPlay);
                Click(form.checkOnOpen);
            }
            Settings s = Settings.Load();
            Assert.True(s.CloseOnPlay);
            Assert.False(s.CheckOnOpen);
            Assert.True(s.ClearCache);

            // The settings file is overwritten with only clearCache set to false. Load must keep
            // true for the two keys that are missing.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                           "Dorteria Launcher", "settings.json"), "{\"clearCache\":false}");
            s = Settings.Load();
            Assert.False(s.ClearCache);
            Assert.True(s.CloseOnPlay);
            Assert.True(s.CheckOnOpen);
        }

        [Fact]
        public void ANewGameFolderIsSavedAndChecked()
        {
            Demo.Start();
            string dir = Temp.Folder();
            using (LauncherForm form = Window(Temp.Folder()))
            {
                // The new folder differs from the one Window saved, so the assert shows that
                // SetFolder stored it.
                form.SetFolder(dir);
                Assert.Equal(dir, Settings.Load().GameFolder);
                // After the check the empty folder lists four cells, and the main button reads
                // "Update" instead of "Play".
                Temp.Until(() => form.found.Cells.Count == 4);
                Assert.Equal("Update", form.play.Text);
            }
        }
    }
}
