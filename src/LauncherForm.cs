using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dorteria
{
    /// <summary>
    /// The launcher's one window: a row of tabs over the Play, Add-ons, Account, Website and
    /// Settings pages.
    /// </summary>
    class LauncherForm : Form
    {
        static int S(float v) { return Theme.S(v); }

        internal Settings settings = Settings.Load();
        internal Game game;
        internal readonly List<NButton> tabs = new List<NButton>();
        internal readonly List<Panel> pages = new List<Panel>();

        public LauncherForm()
        {
            Text = "Dorteria Launcher";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body(9.75F);
            ClientSize = new Size(S(920), S(600));
            game = new Game(settings.GameFolder);

            string[] names = { "Play", "Add-ons", "Account", "Website", "Settings" };
            for (int i = 0; i < names.Length; i++)
            {
                int at = i;
                NButton tab = new NButton(names[i], ButtonKind.Tab);
                tab.SetBounds(S(16) + i * S(112), S(10), S(104), S(38));
                tab.Click += delegate { ShowPage(at); };
                Controls.Add(tab);
                tabs.Add(tab);

                Panel page = new Panel();
                page.SetBounds(0, S(56), ClientSize.Width, ClientSize.Height - S(56));
                page.BackColor = Theme.PanelSolid;
                page.Visible = false;
                Controls.Add(page);
                pages.Add(page);
            }
            ShowPage(0);
        }

        internal void ShowPage(int index)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = i == index;
                tabs[i].Selected = i == index;
                tabs[i].Invalidate();
            }
        }

        /// <summary>A line of text on a page, like ExePicker's.</summary>
        NLabel Label(Control page, string text, Font font, Color color, int x, int y, int w, int h)
        {
            NLabel l = new NLabel();
            l.Text = text;
            l.Font = font;
            l.ForeColor = color;
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            page.Controls.Add(l);
            return l;
        }
    }
}
