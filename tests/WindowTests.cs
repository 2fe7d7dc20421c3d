using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Dorteria.Tests
{
    public class WindowTests
    {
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
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void TheTabsSwitchThePages()
        {
            Temp.Folder();
            using (LauncherForm form = new LauncherForm())
            {
                Assert.Equal(new[] { "Play", "Add-ons", "Account", "Website", "Settings" },
                             form.tabs.ConvertAll(t => t.Text).ToArray());
                Assert.True(form.tabs[0].Selected);
                form.tabs[4].PerformClickPublic();
                Assert.True(form.tabs[4].Selected);
                Assert.False(form.tabs[0].Selected);
            }
        }

        [Fact]
        public void PlayClearsTheCacheAndStartsTheGameInItsFolder()
        {
            string dir = Temp.Folder(), log = Path.Combine(dir, "played.log");
            File.Copy(Demo.GameExe, Path.Combine(dir, "World of Dorteria.exe"));
            Directory.CreateDirectory(Path.Combine(dir, "Cache", "WDB"));
            using (LauncherForm form = Window(dir))
            {
                Assert.Equal("Play", form.play.Text);
                form.play.PerformClickPublic();
                Assert.False(Directory.Exists(Path.Combine(dir, "Cache")));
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
                form.InstallExe(styles[1]);
                Assert.Equal("frost", ExeStyle.Current(form.game, styles).Key);
                form.InstallExe(styles[0]);
                Assert.Equal("classic", ExeStyle.Current(form.game, styles).Key);
            }
        }

        [Fact]
        public void TheAddOnToggleWritesEveryCharactersAddOnsTxt()
        {
            string dir = Temp.Folder();
            Game g = new Game(dir);
            Directory.CreateDirectory(Path.Combine(g.AddOns, "Bars"));
            File.WriteAllText(Path.Combine(g.AddOns, "Bars", "Bars.toc"), "## Title: Bars\n");
            using (LauncherForm form = Window(dir))
            {
                form.tabs[1].PerformClickPublic();
                Temp.Until(() => form.addonList.Controls.Count > 0);
                Toggle toggle = form.addonList.Controls[0].Controls.OfType<Toggle>().Single();

                // Nobody has logged in yet: the toggle goes back.
                Click(toggle);
                Assert.True(toggle.On);
                Assert.Contains("No character", form.addonNote.Text);

                string hero = Path.Combine(g.Wtf, "Account", "PLAYER", "Dorteria", "Hero");
                Directory.CreateDirectory(hero);
                Click(toggle);
                Assert.False(toggle.On);
                Assert.Equal(new[] { "Bars: disabled" }, File.ReadAllLines(Path.Combine(hero, "AddOns.txt")));
            }
        }
    }
}
