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
    }
}
