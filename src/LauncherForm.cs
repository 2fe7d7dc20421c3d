using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dorteria
{
    /// <summary>
    /// The launcher's one window: a row of tabs over the Play, Add-ons, Account, Website and
    /// Settings pages.
    /// </summary>
    class LauncherForm : Form
    {
        /// <summary>
        /// Scales a design size through Theme.S; every position and size below goes through it.
        /// </summary>
        static int S(float v) { return Theme.S(v); }

        /// <summary>
        /// Loaded once, when the form is made; the toggles, the folder picker and the icon prompt
        /// write into it and save it straight away.
        /// </summary>
        internal Settings settings = Settings.Load();
        /// <summary>
        /// SetGame replaces game and updater together whenever the folder changes, so background
        /// work that must see one consistent folder copies them into locals first.
        /// </summary>
        internal Game game;
        internal Updater updater;
        /// <summary>
        /// tabs[i] and pages[i] belong together by index; ShowPage depends on both lists having the
        /// same count, which the constructor ensures by adding one of each per name.
        /// </summary>
        internal readonly List<NButton> tabs = new List<NButton>();
        internal readonly List<Panel> pages = new List<Panel>();
        /// <summary>
        /// Only the UI thread reads or writes this: Job sets it before starting work, and clears it
        /// in the callback that Post runs back on the UI thread.
        /// </summary>
        bool busy;                      // one Updater job at a time

        // The Play page
        NLabel status, detail;
        internal NLabel playNote;
        Bar bar;
        internal CellGrid found;
        internal NButton check, repair, cancel, play;

        // The Add-ons page
        internal ListPanel addonList;
        internal NLabel addonNote;

        // The Account page
        internal AccountClient account;
        Panel loginBox, accountBox;
        internal Field accountName, password;
        internal NButton logIn, logOut;
        internal NLabel accountUser, accountNote;
        internal CellGrid characters;

        bool webShown;                  // the Website page is made when it is first opened

        // The Settings page
        Field folderField;
        NButton folderButton;
        internal Toggle closeOnPlay, clearCache, checkOnOpen;
        NLabel settingsNote;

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
            // Must run before the pages are built, because BuildSettings reads game.Folder.
            SetGame(settings.GameFolder);

            string[] names = { "Play", "Add-ons", "Account", "Website", "Settings" };
            for (int i = 0; i < names.Length; i++)
            {
                // A copy of i, so each tab's click handler keeps its own index rather than the
                // loop variable's value after the loop ends.
                int at = i;
                NButton tab = new NButton(names[i], ButtonKind.Tab);
                // Tabs run left to right, 112 scaled units apart and 104 wide; the third tab (i =
                // 2) starts at S(16) + 2 * S(112) = S(240).
                tab.SetBounds(S(16) + i * S(112), S(10), S(104), S(38));
                tab.Click += delegate { ShowPage(at); };
                Controls.Add(tab);
                tabs.Add(tab);

                Panel page = new Panel();
                // Every page fills the client area below the 56-unit tab row.
                page.SetBounds(0, S(56), ClientSize.Width, ClientSize.Height - S(56));
                page.BackColor = Theme.PanelSolid;
                page.Visible = false;
                Controls.Add(page);
                pages.Add(page);
            }
            BuildPlay(pages[0]);
            BuildAddons(pages[1]);
            BuildAccount(pages[2]);
            // pages[3], the Website page, is not built here; ShowWebsite builds it the first time
            // it is opened.
            BuildSettings(pages[4]);
            ShowPage(0);
        }

        /// <summary>
        /// The optional check starts once the window is on screen, so there is already a window to
        /// post its progress to.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (settings.CheckOnOpen) Check(false);
        }

        void SetGame(string folder)
        {
            game = new Game(folder);
            updater = new Updater(game);
            // Report is called from the worker thread, so each Progress is handed to the UI thread
            // before any label or bar is touched.
            updater.Report = delegate(Progress p) { Post(delegate { ShowProgress(p); }); };
        }

        /// <summary>
        /// Besides switching the visible page, opening Add-ons rescans the disk every time, opening
        /// Account asks the site for the current login each time, and opening Website builds that
        /// page only once.
        /// </summary>
        internal void ShowPage(int index)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = i == index;
                tabs[i].Selected = i == index;
                tabs[i].Invalidate();
            }
            if (index == 1) ReadAddons();
            if (index == 2) Ask(delegate { return account.Get(""); });
            if (index == 3 && !webShown) ShowWebsite(pages[3]);
        }

        // ---------------- Play ----------------

        void BuildPlay(Panel page)
        {
            // w leaves a 28-unit margin on each side; y marks the top of the bottom button row, 76
            // units above the page's bottom edge.
            int w = page.Width - S(56), y = page.Height - S(76);
            status = Label(page, "Welcome back", Theme.Display(16F), Theme.Gold, S(28), S(22), w, S(34));
            detail = Label(page, "", Theme.Body(9.25F), Theme.Soft, S(28), S(58), w, S(22));
            bar = new Bar();
            bar.SetBounds(S(28), S(86), w, S(10));
            page.Controls.Add(bar);
            // The grid is as tall as its cells; the panel around it scrolls.
            Panel box = new Panel();
            box.AutoScroll = true;
            // The scroll box starts below the bar at S(112) and is y - S(172) tall, so it ends 60
            // units above y, just over the note.
            box.SetBounds(S(28), S(112), w, y - S(172));
            page.Controls.Add(box);
            found = new CellGrid(false);
            // Narrowed by a scroll bar's width so a vertical scroll bar never covers cells;
            // ShowFound later sets its height with Measure.
            found.SetBounds(0, 0, w - SystemInformation.VerticalScrollBarWidth, S(16));
            box.Controls.Add(found);
            playNote = Label(page, "", Theme.Body(9F), Theme.Soft, S(28), y - S(52), w, S(44));

            check = Button(page, "Check files", ButtonKind.Ghost, S(28), y + S(8), S(130), S(40), delegate { Check(false); });
            repair = Button(page, "Repair", ButtonKind.Ghost, S(170), y + S(8), S(110), S(40), delegate { Check(true); });
            // Only raises a flag on the updater; when the job ends with the flag still set,
            // ShowFound reports "Cancelled".
            cancel = Button(page, "Cancel", ButtonKind.Ghost, S(292), y + S(8), S(110), S(40), delegate { updater.Cancel = true; });
            cancel.Visible = false;
            // Right-aligned: its left edge at S(28) + w - S(220) puts its right edge on the page's
            // right margin.
            play = Button(page, "Play", ButtonKind.Play, S(28) + w - S(220), y, S(220), S(56), delegate
            {
                // One button for both actions: it applies updates while the last check left work,
                // and starts the game otherwise.
                if (HasWork) Apply();
                else PlayGame();
            });
            play.Font = Theme.Semibold(14F);
        }

        /// <summary>
        /// True when either list has entries: no files to fetch but two to remove still counts as
        /// work.
        /// </summary>
        bool HasWork { get { return updater.Todo.Count + updater.RemoveTodo.Count > 0; } }

        void ShowProgress(Progress p)
        {
            status.Text = p.Label;
            detail.Text = p.Detail;
            bar.Value = p.Value;
        }

        /// <summary>
        /// The folder button is disabled too, since picking a folder replaces updater while a job
        /// may be using it.
        /// </summary>
        void Busy(bool on)
        {
            cancel.Visible = on;
            check.Enabled = repair.Enabled = play.Enabled = folderButton.Enabled = !on;
        }

        /// <summary>Checks the game's files; deep hashes every one of them (Repair).</summary>
        internal void Check(bool deep)
        {
            playNote.Text = "";
            // The manifest is loaded again before every check, so the check runs against the
            // server's current list; success goes to ShowFound, and Job puts any error into
            // playNote.
            Job(delegate { updater.LoadManifest(); updater.Check(deep); }, ShowFound, playNote);
        }

        /// <summary>What the last check found, and the Play button to match.</summary>
        void ShowFound()
        {
            found.Cells.Clear();
            foreach (FileEntry f in updater.Todo)
                found.Cells.Add(new CellGrid.Cell { Text = f.Title != "" ? f.Title : Path.GetFileName(f.Dest), Sub = Theme.Size(f.Size) });
            foreach (string path in updater.RemoveTodo)
                found.Cells.Add(new CellGrid.Cell { Text = Path.GetFileName(path), Sub = "to remove", Dim = true });
            // Sizes the grid to its cells at the current width, so the box around it scrolls to
            // show them all.
            found.Height = found.Measure(found.Width);
            found.Invalidate();

            play.Text = HasWork ? "Update" : "Play";
            // The total download size appears under the button only while there is work.
            play.Sub = HasWork ? Theme.Size(updater.TodoBytes) : null;
            play.Invalidate();
            detail.Text = "";
            // The bar sits full when nothing is left to do, and empty while an update waits.
            bar.Value = HasWork ? 0 : 1;
            // A cancellation still flagged after the job takes precedence over reporting the file
            // count.
            if (updater.Cancel) status.Text = "Cancelled";
            else if (HasWork) status.Text = found.Cells.Count + (found.Cells.Count == 1 ? " file" : " files") + " to update";
            else
            {
                status.Text = "Your game is up to date";
                // Offered once, the first time the game is found up to date; ExeAsked is saved
                // before the picker opens, so closing the picker does not bring it back.
                if (!settings.ExeAsked)
                {
                    settings.ExeAsked = true;
                    settings.Save();
                    PickExe(true, playNote);
                }
            }
        }

        void Apply()
        {
            List<string> errors = new List<string>();
            playNote.Text = "";
            // errors is filled during the background work and read only in the done callback,
            // after the job has ended.
            Job(delegate { bool changed; updater.Apply(out changed, errors); }, delegate
            {
                // When the updater has installed a new launcher, that launcher is started with the
                // same --source and --website, which Program.Main reads back, and this window
                // closes.
                if (updater.SelfUpdatedTo != null)
                {
                    // The new launcher finishes the job, pointed at the same server.
                    try
                    {
                        Process.Start(updater.SelfUpdatedTo, "--source \"" + Updater.Source + "\" --website \"" + Program.Website + "\"");
                        Close();
                    }
                    catch (Exception e) { playNote.Text = "The new launcher couldn't start: " + Why(e); }
                    // Skips ShowFound, since this window is closing or its note already holds the
                    // start error.
                    return;
                }
                ShowFound();
                if (errors.Count > 0) playNote.Text = string.Join("\n", errors);
            }, playNote);
        }

        string GameExe { get { return Path.Combine(game.Folder, "World of Dorteria.exe"); } }

        internal void PlayGame()
        {
            try
            {
                string cache = Path.Combine(game.Folder, "Cache");
                // With the option on, the whole Cache folder is deleted recursively before launch;
                // a failure here goes to the catch and the game is not started.
                if (settings.ClearCache && Directory.Exists(cache)) Directory.Delete(cache, true);
                // Started directly rather than through the shell, with the game folder as its
                // working directory.
                Process.Start(new ProcessStartInfo(GameExe)
                {
                    WorkingDirectory = game.Folder,
                    UseShellExecute = false
                });
                // Closes only once the start has succeeded.
                if (settings.CloseOnPlay) Close();
            }
            catch (Exception e) { playNote.Text = "The game couldn't start: " + Why(e); }
        }

        /// <summary>The game icon picker, then the picked style's exe in place of the game's.</summary>
        void PickExe(bool firstTime, NLabel note)
        {
            // The styles come from the manifest, so with none loaded yet it is loaded as a Job and
            // PickExe runs again afterwards; if the load fails, the error shows in note and the
            // picker does not open.
            if (updater.Manifest == null)
            {
                Job(updater.LoadManifest, delegate { PickExe(firstTime, note); }, note);
                return;
            }
            List<ExeStyle> styles = updater.Manifest.ExeStyles;
            // A manifest without styles leaves nothing to pick, and no message is shown.
            if (styles.Count == 0) return;
            ExeStyle style;
            // ExeStyle.Current chooses the picker's starting selection from this game and the
            // styles.
            using (ExePicker picker = new ExePicker(styles, ExeStyle.Current(game, styles), firstTime))
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                style = picker.Chosen;
            }
            // The download and swap run as a Job, so they share the one-at-a-time rule and the
            // Cancel button.
            Job(delegate { InstallExe(style); }, delegate
            {
                status.Text = "Your game icon is " + style.Name + " now";
                detail.Text = "";
                bar.Value = 1;
                note.Text = status.Text + ".";
            }, note);
        }

        internal void InstallExe(ExeStyle style)
        {
            // The download lands in a .part file in the updater's temp folder, and the game's exe
            // is replaced only after Download returns.
            string part = Path.Combine(updater.TempFolder, style.Key + ".exe.part");
            updater.Download(style.Url, style.Sha256, style.Size, part, style.Name, 1, 1);
            // File.Move will not overwrite an existing file, so the old exe is deleted first.
            if (File.Exists(GameExe)) File.Delete(GameExe);
            File.Move(part, GameExe);
        }

        // ---------------- Add-ons ----------------

        void BuildAddons(Panel page)
        {
            int w = page.Width - S(56);
            Button(page, "Install from zip…", ButtonKind.Ghost, S(28), S(20), S(150), S(38), delegate { InstallZip(); });
            Button(page, "Back up settings", ButtonKind.Ghost, S(190), S(20), S(150), S(38), delegate { Backup(); });
            // The note sits to the right of the two buttons, vertically centred against them.
            addonNote = Label(page, "", Theme.Body(9F), Theme.Soft, S(356), S(20), w - S(328), S(38));
            addonNote.TextAlign = ContentAlignment.MiddleLeft;
            addonList = new ListPanel();
            addonList.SetBounds(S(28), S(72), w, page.Height - S(92));
            page.Controls.Add(addonList);
        }

        /// <summary>The add-ons on disk, then the server's catalog, read again from scratch.</summary>
        internal void ReadAddons()
        {
            // The server's own add-ons are the folders of its zips.
            Manifest manifest = updater.Manifest;
            // Case-insensitive, so a folder name from the manifest matches the folder on disk
            // whatever its case.
            HashSet<string> server = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifest != null)
                foreach (FileEntry f in manifest.Files) if (f.IsZip) server.Add(f.Folder);
            // A local copy, so the scan and the later catalog checks use the same Game even if the
            // folder changes in the meantime.
            Game g = game;
            List<AddonInfo> list = null;
            // Scanning and measuring sizes run off the UI thread; the rows are rebuilt back on it
            // afterwards.
            Work(delegate { list = Addons.Scan(g, server); Addons.FillSizes(list); }, delegate(Exception e)
            {
                if (e != null) { addonNote.Text = Why(e); return; }
                while (addonList.Controls.Count > 0) addonList.Controls[0].Dispose();
                if (list.Count == 0) Row("No add-ons yet", "Install one from a zip, or from the catalog below.");
                foreach (AddonInfo a in list) AddonRow(a);
                // The catalog comes only from a loaded manifest, so until a check has loaded one,
                // only the add-ons on disk are listed.
                if (manifest == null) return;
                foreach (CatalogEntry c in manifest.Catalog)
                {
                    Card row = Row(c.Title, Theme.Size(c.Size) + " · from the catalog" + (c.Notes != "" ? " · " + c.Notes : ""));
                    // The label depends on whether the entry is already on disk; each click
                    // installs the entry c captured for that row.
                    Button(row, Addons.CatalogInstalled(g, c) ? "Reinstall" : "Install", ButtonKind.Ghost,
                           row.Width - S(130), S(12), S(114), S(34), delegate { InstallCatalog(c); });
                }
            });
        }

        /// <summary>A row of the add-on list: a title over one line of detail.</summary>
        Card Row(string title, string text)
        {
            Card row = new Card();
            // Leaves room for a scroll bar plus 4 units; every row is 58 units tall with 6 units
            // of space below it.
            row.Size = new Size(addonList.Width - SystemInformation.VerticalScrollBarWidth - S(4), S(58));
            row.Margin = new Padding(0, 0, 0, S(6));
            // Text starts 72 units in, leaving room for a toggle on the left, and stops 220 units
            // short of the row's width, leaving room for a button on the right.
            Label(row, title, Theme.Semibold(10F), Theme.Heading, S(72), S(8), row.Width - S(220), S(22));
            Label(row, text, Theme.Body(8.75F), Theme.Soft, S(72), S(30), row.Width - S(220), S(20));
            addonList.Controls.Add(row);
            return row;
        }

        void AddonRow(AddonInfo a)
        {
            // The version follows the title after two spaces, but only when it is set.
            Card row = Row(a.Title + (a.Version != "" ? "  " + a.Version : ""),
                           Theme.Size(a.Bytes) + (a.Server ? " · from the server" : "") + (a.Notes != "" ? " · " + a.Notes : ""));
            Toggle toggle = new Toggle();
            toggle.On = a.On;
            toggle.Location = new Point(S(14), (row.Height - toggle.Height) / 2);
            row.Controls.Add(toggle);
            toggle.Changed += delegate
            {
                // When SetEnabled reports false, the toggle is flipped back to match what is on
                // disk and the note explains why.
                if (Addons.SetEnabled(game, new[] { a.Folder }, toggle.On)) return;
                toggle.On = !toggle.On;
                addonNote.Text = "No character has logged in yet: play once, then turn add-ons on or off.";
            };
        }

        void InstallZip()
        {
            string zip;
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Install an add-on";
                d.Filter = "Add-on zips (*.zip)|*.zip";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                zip = d.FileName;
            }
            List<string> installed = null;
            // Returns the installed add-on names, and an empty list means the zip held none; the
            // list is rescanned on both success and failure.
            Work(delegate { installed = Addons.InstallZip(game, zip); }, delegate(Exception e)
            {
                if (e != null) addonNote.Text = Why(e);
                else addonNote.Text = installed.Count == 0 ? "That zip holds no add-on." : "Installed " + string.Join(", ", installed) + ".";
                ReadAddons();
            });
        }

        void Backup()
        {
            string zip = null;
            Work(delegate { zip = Addons.BackupSettings(game); }, delegate(Exception e)
            {
                addonNote.Text = e != null ? Why(e) : "Your settings are saved in " + zip;
            });
        }

        void InstallCatalog(CatalogEntry c)
        {
            addonNote.Text = "";
            // Runs as a Job rather than through Work, so a catalog install cannot overlap a check
            // or an update.
            Job(delegate { updater.InstallCatalog(c, null); }, delegate
            {
                status.Text = c.Title + " is installed";
                detail.Text = "";
                addonNote.Text = c.Title + " is installed.";
                ReadAddons();
            }, addonNote);
        }

        // ---------------- Account ----------------

        void BuildAccount(Panel page)
        {
            int w = page.Width - S(56);
            // Made here, so it already exists by the time ShowPage(2) calls account.Get.
            account = new AccountClient { Website = Program.Website };
            accountNote = Label(page, "", Theme.Body(9F), Theme.Soft, S(28), page.Height - S(64), w, S(44));

            loginBox = new Panel();
            loginBox.SetBounds(S(28), S(22), w, S(240));
            page.Controls.Add(loginBox);
            Label(loginBox, "Log in to your account", Theme.Display(15F), Theme.Gold, 0, 0, w, S(34));
            accountName = new Field();
            accountName.Cue = "Account name";
            accountName.SetBounds(0, S(52), S(320), S(40));
            loginBox.Controls.Add(accountName);
            password = new Field();
            password.Cue = "Password";
            password.Box.UseSystemPasswordChar = true;
            password.SetBounds(0, S(102), S(320), S(40));
            loginBox.Controls.Add(password);
            logIn = Button(loginBox, "Log in", ButtonKind.Primary, 0, S(160), S(140), S(40), delegate
            {
                // The fields are read from the boxes at click time and posted as username and
                // password.
                List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("username", accountName.Box.Text),
                    new KeyValuePair<string, string>("password", password.Box.Text)
                };
                Ask(delegate { return account.Post("action=login", fields); });
            });

            accountBox = new Panel();
            accountBox.SetBounds(S(28), S(22), w, page.Height - S(100));
            accountBox.Visible = false;
            page.Controls.Add(accountBox);
            accountUser = Label(accountBox, "", Theme.Display(15F), Theme.Gold, 0, 0, w - S(150), S(34));
            logOut = Button(accountBox, "Log out", ButtonKind.Ghost, w - S(130), 0, S(130), S(38), delegate
            {
                Ask(delegate
                {
                    // Posts the logout with no fields, then forgets the client's state; the
                    // closing Get fetches the logged-out page, which Ask then shows.
                    account.Post("action=logout", new List<KeyValuePair<string, string>>());
                    account.Forget();
                    // A fresh token for the next login, since the jar that held it is gone.
                    return account.Get("");
                });
            });
            characters = new CellGrid(false);
            characters.SetBounds(0, S(52), w, S(16));
            accountBox.Controls.Add(characters);
        }

        /// <summary>Asks the site off the UI thread, then shows the account as it answered.</summary>
        void Ask(Func<Dictionary<string, object>> ask)
        {
            // Assigned on the worker thread and read only in the callback, which runs after the
            // work has finished.
            Dictionary<string, object> d = null;
            accountNote.Text = "";
            Work(delegate { d = ask(); }, delegate(Exception e)
            {
                if (e != null) { accountNote.Text = Why(e); return; }
                // An empty user means no one is logged in: the login box and the account box are
                // always shown one at a time.
                string user = Json.Str(d, "user");
                loginBox.Visible = user == "";
                accountBox.Visible = user != "";
                accountUser.Text = user;
                // Cleared after every answer, whether or not the login worked.
                password.Box.Text = "";
                characters.Cells.Clear();
                // Each listed character becomes a cell showing its name, with its level and class
                // underneath.
                foreach (Dictionary<string, object> row in J.List(d, "characters"))
                    characters.Cells.Add(new CellGrid.Cell
                    {
                        Text = Json.Str(row, "name"),
                        Sub = "Level " + Json.Str(row, "level") + " " + Json.Str(row, "class"),
                        Color = J.Color(row, "color", Theme.Text),
                        Url = Json.Str(row, "url")
                    });
                // Sized to its cells, the same way the file grid is on the Play page.
                characters.Height = characters.Measure(characters.Width);
                characters.Invalidate();
            });
        }

        // ---------------- Website ----------------

        void ShowWebsite(Panel page)
        {
            // Set first, so the page is built only once even when the website can't be shown.
            webShown = true;
            // A null reason means the embedded view can be used; any other value is shown to the
            // user, with a button that opens the site in the browser.
            string why = WebHost.Unavailable();
            if (why == null)
            {
                ShowWebHost(page);
                return;
            }
            Label(page, "The website can't be shown here", Theme.Display(15F), Theme.Gold, S(28), S(22), page.Width - S(56), S(34));
            Label(page, "The reason: " + why + ".", Theme.Body(9.25F), Theme.Soft, S(28), S(62), page.Width - S(56), S(40));
            Button(page, "Open in browser", ButtonKind.Primary, S(28), S(112), S(170), S(40), delegate { Program.Open(Program.Website); });
        }

        async void ShowWebHost(Panel page)
        {
            WebHost web = new WebHost(Program.Website);
            NButton back = Button(page, "Back", ButtonKind.Ghost, S(12), S(6), S(80), S(32), delegate { web.Back(); });
            Button(page, "Reload", ButtonKind.Ghost, S(100), S(6), S(80), S(32), delegate { web.Reload(); });
            Button(page, "Open in browser", ButtonKind.Ghost, page.Width - S(162), S(6), S(150), S(32), delegate { Program.Open(web.Url); });
            NLabel title = Label(page, "", Theme.Body(9.25F), Theme.Soft, S(196), S(12), page.Width - S(370), S(22));
            // Stays disabled until the view reports that it can go back.
            back.Enabled = false;
            web.Changed += delegate { back.Enabled = web.CanGoBack; };
            web.TitleChanged += delegate(string t) { title.Text = t; };
            web.SetBounds(0, S(44), page.Width, page.Height - S(44));
            page.Controls.Add(web);
            try
            {
                // Navigates only after Start has finished; a failure in either step is shown in
                // the title label.
                await web.Start();
                web.Go(Program.Website);
            }
            catch (Exception e) { title.Text = Why(e); }
        }

        // ---------------- Settings ----------------

        void BuildSettings(Panel page)
        {
            int w = page.Width - S(56);
            Label(page, "Game folder", Theme.Semibold(10F), Theme.Heading, S(28), S(22), w, S(22));
            folderField = new Field();
            // Read-only: the folder changes only through the folder dialog.
            folderField.Box.ReadOnly = true;
            folderField.Box.Text = game.Folder;
            folderField.SetBounds(S(28), S(50), w - S(60), S(40));
            page.Controls.Add(folderField);
            folderButton = Button(page, "Choose the game folder", ButtonKind.Ghost, S(28) + w - S(48), S(50), S(48), S(40), delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.SelectedPath = game.Folder;
                    if (d.ShowDialog(this) == DialogResult.OK) SetFolder(d.SelectedPath);
                }
            });
            folderButton.Icon = Icons.Draw("folder", Theme.Soft, S(20));

            // Each option writes its toggle into settings and saves at once.
            closeOnPlay = Option(page, "Close the launcher when the game starts", settings.CloseOnPlay, S(116), delegate(bool on) { settings.CloseOnPlay = on; });
            clearCache = Option(page, "Clear the game's cache before it starts", settings.ClearCache, S(156), delegate(bool on) { settings.ClearCache = on; });
            checkOnOpen = Option(page, "Check the game's files when the launcher opens", settings.CheckOnOpen, S(196), delegate(bool on) { settings.CheckOnOpen = on; });
            Button(page, "Game icon…", ButtonKind.Ghost, S(28), S(250), S(150), S(38), delegate { PickExe(false, settingsNote); });
            settingsNote = Label(page, "", Theme.Body(9F), Theme.Soft, S(28), S(302), w, S(44));
        }

        Toggle Option(Panel page, string text, bool on, int y, Action<bool> set)
        {
            Toggle toggle = new Toggle();
            toggle.On = on;
            toggle.Location = new Point(S(28), y);
            page.Controls.Add(toggle);
            Label(page, text, Theme.Body(9.75F), Theme.Text, S(84), y + S(3), page.Width - S(112), S(22));
            toggle.Changed += delegate { set(toggle.On); settings.Save(); };
            return toggle;
        }

        /// <summary>
        /// Saves the folder first, then SetGame builds the new Game and Updater; the field shows
        /// Game's full path rather than the raw choice.
        /// </summary>
        internal void SetFolder(string folder)
        {
            settings.GameFolder = folder;
            settings.Save();
            SetGame(folder);
            folderField.Box.Text = game.Folder;
            // Nothing is known of the new folder until it is checked.
            found.Cells.Clear();
            found.Invalidate();
            // The Play button goes back to its plain state until a check finds work.
            play.Text = "Play";
            play.Sub = null;
            status.Text = "Welcome back";
            if (settings.CheckOnOpen) Check(false);
        }

        // ---------------- Running work ----------------

        static string Why(Exception e) { return e.GetBaseException().Message; }

        /// <summary>Back to the UI thread; a closed window drops it.</summary>
        void Post(Action a)
        {
            // BeginInvoke throws once the window is gone; the error is swallowed, so late reports
            // from background work are simply dropped.
            try { BeginInvoke(a); }
            catch { }
        }

        /// <summary>Runs disk or network work off the UI thread; after runs back on it with the error or null.</summary>
        void Work(Action work, Action<Exception> after)
        {
            // The work runs on the thread pool; any exception is caught and handed to after,
            // rather than being thrown on the pool thread.
            Task.Factory.StartNew(delegate
            {
                Exception error = null;
                try { work(); }
                catch (Exception e) { error = e; }
                Post(delegate { after(error); });
            });
        }

        /// <summary>An Updater job: one at a time, cancellable, its error shown in note.</summary>
        bool Job(Action work, Action done, NLabel note)
        {
            // Returns false without running anything while another job is busy; callers ignore the
            // result, so a click during a job does nothing.
            if (busy) return false;
            busy = true;
            // Cleared, so a cancellation left over from the last job does not stop this one.
            updater.Cancel = false;
            Busy(true);
            Work(work, delegate(Exception e)
            {
                busy = false;
                Busy(false);
                // On failure, status shows a general message and the cause goes into the note the
                // caller passed: playNote, addonNote or settingsNote.
                if (e == null) done();
                else
                {
                    status.Text = "Something went wrong";
                    detail.Text = "";
                    note.Text = Why(e);
                }
            });
            return true;
        }

        NButton Button(Control page, string text, ButtonKind kind, int x, int y, int w, int h, EventHandler click)
        {
            NButton b = new NButton(text, kind);
            b.SetBounds(x, y, w, h);
            b.Click += click;
            page.Controls.Add(b);
            return b;
        }

        /// <summary>A line of text on a page, like ExePicker's.</summary>
        NLabel Label(Control page, string text, Font font, Color color, int x, int y, int w, int h)
        {
            NLabel l = new NLabel();
            l.Text = text;
            l.Font = font;
            l.ForeColor = color;
            // AutoSize is off, so the label keeps exactly the bounds it was given.
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            page.Controls.Add(l);
            return l;
        }
    }
}
