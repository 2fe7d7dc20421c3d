using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dorteria.Tests
{
    public class WindowTests
    {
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
            new Settings { GameFolder = dir, CloseOnPlay = false }.Save();
            using (LauncherForm form = new LauncherForm())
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
            string dir = Temp.Folder();
            new Settings { GameFolder = dir }.Save();
            using (LauncherForm form = new LauncherForm())
            {
                form.updater.LoadManifest();
                List<ExeStyle> styles = form.updater.Manifest.ExeStyles;
                form.InstallExe(styles[1]);
                Assert.Equal("frost", ExeStyle.Current(form.game, styles).Key);
                form.InstallExe(styles[0]);
                Assert.Equal("classic", ExeStyle.Current(form.game, styles).Key);
            }
        }
    }
}
