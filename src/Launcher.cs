/*
 * Provides owner-drawn WinForms controls, small line-drawn icons, a borderless dialog for choosing
 * an executable's icon style, JSON accessor helpers, and per-user settings stored as JSON under
 * the roaming application-data folder. The picker is fed ExeStyle records built from parsed JSON
 * through the Json helpers. Each record downloads its thumbnail into a cache folder on a
 * background task, and the picture is handed back to the UI thread with BeginInvoke.
 * ExeStyle.Current finds the installed style by comparing one file's SHA-256 hash with each
 * record's lowercased hash. Settings fills defaults for missing keys when reading, writes all five
 * fields back, and swallows I/O and parse errors both ways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading.Tasks;


namespace Dorteria
{
    // ---------------- Dark toggle switch ----------------
    class Toggle : Control
    {
        /// <summary>
        /// Backing state for On; going through the property keeps the accessible description and
        /// the painted knob in step.
        /// </summary>
        bool on;
        /// <summary>
        /// Raised only after a click or a Space/Enter press flips the state; assigning On from code
        /// does not raise it.
        /// </summary>
        public event EventHandler Changed;

        public Toggle()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and the transparent
            // back color lets the parent show around the rounded track.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(Theme.S(44), Theme.S(26));
            Cursor = Theme.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        public bool On
        {
            get { return on; }
            set
            {
                on = value;
                // Screen readers get the state from this description, and Invalidate moves the
                // knob to its new side on the next paint.
                AccessibleDescription = on ? "On" : "Off";
                Invalidate();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            // The base call runs before the enabled check, so plain Click subscribers see the
            // event even when the state is not flipped.
            base.OnClick(e);
            if (!Enabled) return;
            On = !On;
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Enter go through OnClick, so keyboard and mouse share the same enabled
            // check and Changed event; Handled keeps the key from being processed further.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                OnClick(EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            // Track and knob colors depend on Enabled, so the control must repaint when it
            // changes.
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gfx = e.Graphics;
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);

            // Four track colors, one for each combination of on/off and enabled/disabled.
            Color track = on
                ? (Enabled ? Color.FromArgb(0x8A, 0x3F, 0xF0) : Color.FromArgb(0x5A, 0x3E, 0x82))
                : (Enabled ? Color.FromArgb(0x3A, 0x33, 0x48) : Color.FromArgb(0x28, 0x24, 0x34));
            // A corner radius of half the height gives the track fully rounded ends.
            using (GraphicsPath p = Theme.Round(rc, Height / 2))
            using (SolidBrush b = new SolidBrush(track))
                gfx.FillPath(b, p);

            // The knob is inset by Theme.S(3) on every side. If Theme.S(3) gave 3 and Theme.S(6)
            // gave 6 on a 44 by 26 control, the knob would be 20 across, at x 3 when off and at x
            // 44 - 20 - 3 = 21 when on.
            int diameter = Height - Theme.S(6);
            int x = on ? Width - diameter - Theme.S(3) : Theme.S(3);
            using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Color.FromArgb(0xBE, 0xBA, 0xC8)))
                gfx.FillEllipse(b, x, Theme.S(3), diameter, diameter);

            // The dotted focus rectangle is drawn only when the control has focus and Windows is
            // showing keyboard cues.
            if (Focused && ShowFocusCues)
                using (Pen pen = new Pen(Theme.AccentText) { DashStyle = DashStyle.Dot })
                    gfx.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // ---------------- Clean rounded progress bar ----------------
    class Bar : Control
    {
        /// <summary>
        /// Progress fraction, held between 0 and 1 by the setter.
        /// </summary>
        double value;
        /// <summary>
        /// Public field; changing it does not repaint until something else invalidates the control.
        /// </summary>
        public Color Fill = Theme.Accent;

        public Bar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            AccessibleRole = AccessibleRole.ProgressBar;
        }

        public double Value
        {
            get { return value; }
            set
            {
                // Out-of-range input is clamped, so 1.4 is stored as 1 and -0.2 as 0.
                this.value = Math.Max(0, Math.Min(1, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gfx = e.Graphics;
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);

            // The translucent full-width track is painted first, and the fill is painted over it.
            using (GraphicsPath p = Theme.Round(rc, Height / 2))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(41, 165, 107, 255)))
                gfx.FillPath(b, p);

            // Fill width scales the drawable width by the fraction; with Width 201 and value 0.25
            // this gives 200 * 0.25 = 50 pixels.
            int w = (int)Math.Round((Width - 1) * value);
            // No fill is drawn until it is at least as wide as the bar is tall; with Height 10 and
            // Width 201, value 0.04 gives w = 8 and shows only the track.
            if (w >= Height)
                using (GraphicsPath p = Theme.Round(new Rectangle(0, 0, w, Height - 1), Height / 2))
                using (SolidBrush b = new SolidBrush(Fill))
                    gfx.FillPath(b, p);
        }
    }

    // ---------------- Launcher-style input container ----------------
    class Field : Card
    {
        /// <summary>
        /// Borderless inner text box, exposed so callers read its Text and hook its events
        /// directly.
        /// </summary>
        public TextBox Box = new TextBox();
        string cue;

        public string Cue
        {
            get { return cue; }
            // The cue can only be sent once the box has a window handle; before that, each
            // assignment adds its own HandleCreated handler, and every handler sends the latest
            // cue.
            set { cue = value; Box.AccessibleName = value; if (Box.IsHandleCreated) SetCue(); else Box.HandleCreated += delegate { SetCue(); }; }
        }

        void SetCue()
        {
            // Sends message 0x1501 with the cue string to the text box; any exception from the
            // call is swallowed, so a failed cue never breaks the form.
            try { SendMessage(Box.Handle, 0x1501, (IntPtr)1, cue); } catch { }
        }

        /// <summary>
        /// The Unicode charset marshals the string as UTF-16 for the wide-character window API.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        public Field()
        {
            // Fill, Border and Radius come from the Card base; giving the text box the same
            // background as the card lets it blend into the field.
            Fill = Theme.Field;
            Border = Color.FromArgb(77, 160, 110, 230);
            Radius = 6;
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Field;
            Box.ForeColor = Theme.Text;
            Box.Font = Theme.Body(9.75F);
            Controls.Add(Box);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int pad = Theme.S(10);
            // After base layout, the box is inset by Theme.S(10) on both sides and centered
            // vertically; with Height 40 and PreferredHeight 20 its top is (40 - 20) / 2 = 10.
            Box.SetBounds(pad, (Height - Box.PreferredHeight) / 2, Width - pad * 2, Box.PreferredHeight);
        }
    }

    // ---------------- Scrollable rows panel ----------------
    class ListPanel : FlowLayoutPanel
    {
        public ListPanel()
        {
            // A top-down flow with no wrapping stacks rows in one column, and AutoScroll adds a
            // vertical scroll bar when they overflow.
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BackColor = Theme.PanelSolid;
            DoubleBuffered = true;
            Padding = new Padding(0);
        }
    }

    // ---------------- Tiny vector icons ----------------
    static class Icons
    {
        /// <summary>
        /// Shapes are defined on a 20 by 20 grid, scaled to the requested size; size 40 gives scale
        /// 2, so the 1.5-unit strokes come out 3 pixels wide. An unknown name returns a blank
        /// bitmap, and the caller owns the returned image.
        /// </summary>
        public static Image Draw(string name, Color color, int size)
        {
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics gfx = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(color, Math.Max(1.2F, size / 12F)))
            {
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                float scale = size / 20F;
                gfx.ScaleTransform(scale, scale);
                pen.Width = 1.5F;
                switch (name)
                {
                    case "min":
                        gfx.DrawLine(pen, 4, 10, 16, 10); break;
                    case "close":
                        gfx.DrawLine(pen, 5, 5, 15, 15); gfx.DrawLine(pen, 15, 5, 5, 15); break;
                    case "copy":
                        gfx.DrawRectangle(pen, 7, 7, 9, 9);
                        gfx.DrawLines(pen, new PointF[] { new PointF(13, 7), new PointF(13, 4), new PointF(4, 4), new PointF(4, 13), new PointF(7, 13) });
                        break;
                    case "trash":
                        gfx.DrawLine(pen, 4, 6, 16, 6);
                        gfx.DrawLines(pen, new PointF[] { new PointF(8, 6), new PointF(8, 4), new PointF(12, 4), new PointF(12, 6) });
                        gfx.DrawLines(pen, new PointF[] { new PointF(6, 6), new PointF(7, 16), new PointF(13, 16), new PointF(14, 6) });
                        break;
                    case "folder":
                        gfx.DrawLines(pen, new PointF[] { new PointF(3, 6), new PointF(8, 6), new PointF(10, 8), new PointF(17, 8), new PointF(17, 15), new PointF(3, 15), new PointF(3, 6) });
                        break;
                    case "download":
                        gfx.DrawLine(pen, 10, 3, 10, 13); gfx.DrawLines(pen, new PointF[] { new PointF(6, 9.5F), new PointF(10, 13.5F), new PointF(14, 9.5F) });
                        gfx.DrawLine(pen, 4, 16.5F, 16, 16.5F);
                        break;
                    case "shield":
                        gfx.DrawPolygon(pen, new PointF[] { new PointF(10, 2.5F), new PointF(16, 5), new PointF(16, 9.5F), new PointF(10, 17.5F), new PointF(4, 9.5F), new PointF(4, 5) });
                        break;
                }
            }
            return bmp;
        }
    }

    // ---------------- Miniature EXE picker ----------------
    class ExeStyle
    {
        /// <summary>
        /// Filled from one JSON object by From; Sha256 is kept lowercase so Current can compare
        /// hashes with plain equality.
        /// </summary>
        public string Key, Name, Url, Image, Sha256;
        public long Size;

        public static ExeStyle From(Dictionary<string, object> d)
        {
            // Missing or null keys become "" or 0 through the Json helpers, so ToLowerInvariant is
            // never called on null.
            return new ExeStyle
            {
                Key = Json.Str(d, "key"), Name = Json.Str(d, "name"), Url = Json.Str(d, "url"),
                Image = Json.Str(d, "image"), Sha256 = Json.Str(d, "sha256").ToLowerInvariant(),
                Size = Json.Long(d, "size")
            };
        }

        static string IconFolder
        {
            // Thumbnail cache folder inside the roaming application-data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorteria Launcher", "exe-icons"); }
        }

        public Image LoadImage()
        {
            try
            {
                string folder = Path.GetFullPath(IconFolder);
                Directory.CreateDirectory(folder);
                // File names use the lowercased key, so keys that differ only in case share one
                // cached file.
                string cached = Path.GetFullPath(Path.Combine(folder, Key.ToLowerInvariant() + ".png"));
                // The cached file must sit directly inside the cache folder; a key such as "a/b"
                // resolves into a subfolder and the method returns null.
                if (!string.Equals(Path.GetDirectoryName(cached), folder, StringComparison.OrdinalIgnoreCase)) return null;
                // A missing or zero-length cached file triggers a fresh download.
                if (!File.Exists(cached) || new FileInfo(cached).Length == 0)
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = "DorteriaLauncher/1.3.0";
                        // Downloading to a ".part" file first means a failed download leaves
                        // nothing at the cached name.
                        wc.DownloadFile(Image, cached + ".part");
                        // File.Move does not overwrite, so a zero-length leftover must be deleted
                        // before the rename.
                        if (File.Exists(cached)) File.Delete(cached);
                        File.Move(cached + ".part", cached);
                    }
                }
                // Copies the decoded image into a new Bitmap so the stream and the decoded image
                // can be closed without breaking the image that is returned.
                using (FileStream fs = File.OpenRead(cached))
                using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(fs))
                    return new Bitmap(decoded);
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds which style is installed by hashing the game's executable; returns null when
        /// either argument is null, the file is missing or hashing throws.
        /// </summary>
        public static ExeStyle Current(Game g, List<ExeStyle> styles)
        {
            if (g == null || styles == null) return null;
            string path = Path.Combine(g.Folder, "World of Dorteria.exe");
            if (!File.Exists(path)) return null;
            string hash;
            try { hash = Updater.Sha256(path, null); }
            catch { return null; }
            // The first style in list order whose hash matches wins.
            foreach (ExeStyle s in styles) if (s.Sha256 == hash) return s;
            return null;
        }
    }

    class ExePicker : Form
    {
        /// <summary>
        /// Sending this message with this hit-test code after releasing mouse capture makes Windows
        /// treat the press as a title-bar press, which starts a native window move.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Forwards to Theme.S, so layout numbers here read the same as elsewhere.
        /// </summary>
        static int S(float v) { return Theme.S(v); }

        /// <summary>
        /// Set only by Accept; it stays null when the dialog is closed any other way.
        /// </summary>
        public ExeStyle Chosen;
        List<ExeStyle> styles;
        /// <summary>
        /// current is the installed style and stays fixed; selected is the highlighted tile and
        /// starts equal to current.
        /// </summary>
        ExeStyle current, selected;
        List<Panel> tiles = new List<Panel>();
        /// <summary>
        /// Stays null until the end of the constructor, which is why Mark checks it before use.
        /// </summary>
        NButton use;

        public ExePicker(List<ExeStyle> styles, ExeStyle current, bool firstTime)
        {
            this.styles = styles;
            this.current = current;
            selected = current;
            Text = "Pick your game icon";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.PanelSolid;
            ForeColor = Theme.Text;
            Font = Theme.Body(9.75F);
            AutoScaleMode = AutoScaleMode.None;

            // Rows are rounded up and the visible grid is capped at four rows: 12 styles give 3
            // rows, while 23 give 5 rows, with 4 shown and the rest reached by scrolling.
            int columns = 5, cardW = S(132), cardH = S(118), gap = S(10);
            int rows = (styles.Count + columns - 1) / columns;
            int gridH = Math.Min(rows, 4) * (cardH + gap);
            // The width adds the scroll bar's width so five columns still fit when the vertical
            // scroll bar appears.
            ClientSize = new Size(columns * (cardW + gap) + S(48) + SystemInformation.VerticalScrollBarWidth, S(150) + gridH + S(80));
            KeyPreview = true;
            // KeyPreview lets the form see Escape before any focused child control does.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            NLabel head = Label(firstTime ? "Pick your game icon" : "Game icon", Theme.Display(15F), Theme.Gold, S(24), S(20), S(500), S(34));
            // The heading is a drag handle as well, since the form has no title bar.
            head.MouseDown += Drag;
            Label("Every icon is the same game: this only changes how World of Dorteria.exe looks on your desktop and taskbar."
                + (firstTime ? " You can change it later in Settings." : ""), Theme.Body(9.25F), Theme.Soft, S(24), S(60), ClientSize.Width - S(48), S(44));

            FlowLayoutPanel grid = new FlowLayoutPanel();
            grid.AutoScroll = true;
            grid.BackColor = Theme.PanelSolid;
            grid.SetBounds(S(24), S(112), ClientSize.Width - S(36), gridH + S(8));
            Controls.Add(grid);
            // The handle is made before the thumbnails load: BeginInvoke throws without one, and a
            // cached picture is ready long before ShowDialog would make it.
            CreateHandle();

            foreach (ExeStyle style in styles)
            {
                Panel card = new Panel();
                card.Size = new Size(cardW, cardH);
                card.Margin = new System.Windows.Forms.Padding(0, 0, gap, gap);
                card.BackColor = Theme.PanelSolid;
                card.Cursor = Theme.Hand;
                card.Tag = style;
                card.AccessibleName = style.Name;
                card.AccessibleRole = AccessibleRole.RadioButton;
                PictureBox pic = new PictureBox();
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.BackColor = Color.Transparent;
                pic.SetBounds((cardW - S(64)) / 2, S(12), S(64), S(64));
                pic.Cursor = Theme.Hand;
                card.Controls.Add(pic);
                NLabel nm = new NLabel();
                // The tile for the installed style gets a second line marking it as the current
                // one.
                nm.Text = style.Name + (current != null && style.Key == current.Key ? "\n(yours now)" : "");
                nm.Font = Theme.Body(8.75F);
                nm.ForeColor = Theme.Text;
                nm.TextAlign = ContentAlignment.TopCenter;
                nm.AutoSize = false;
                nm.BackColor = card.BackColor;
                nm.SetBounds(S(4), S(80), cardW - S(8), S(36));
                nm.Cursor = Theme.Hand;
                card.Controls.Add(nm);
                // Card, picture and label all share one handler; each closure captures this
                // iteration's style.
                EventHandler pick = delegate { selected = style; Mark(); };
                card.Click += pick; pic.Click += pick; nm.Click += pick;
                // A double-click selects and accepts in one step; Accept still ignores the
                // installed style.
                pic.DoubleClick += delegate { selected = style; Mark(); Accept(); };
                card.Paint += delegate(object s, PaintEventArgs e)
                {
                    // Only the selected tile draws the accent border; Mark invalidates every tile
                    // so the old border disappears.
                    if (selected == style)
                        using (Pen pen = new Pen(Theme.Accent, S(2))) e.Graphics.DrawRectangle(pen, S(1), S(1), card.Width - S(3), card.Height - S(3));
                };
                grid.Controls.Add(card);
                tiles.Add(card);

                // Load thumbnails off the thread; they pop in as they arrive.
                Task.Factory.StartNew(delegate
                {
                    // Runs on a pool thread, so a slow download never blocks the dialog.
                    Image img = style.LoadImage();
                    if (img == null) return;
                    // BeginInvoke throws once the form's handle is gone, after the dialog
                    // closed; the image is then dropped. The IsDisposed check covers a
                    // picture box disposed before the callback runs.
                    try { BeginInvoke(new Action(delegate { if (!pic.IsDisposed) pic.Image = img; })); }
                    catch { }
                });
            }

            use = new NButton("Use this icon", ButtonKind.Primary);
            use.Font = Theme.Semibold(10F);
            use.SetBounds(ClientSize.Width - S(24) - S(170), ClientSize.Height - S(62), S(170), S(42));
            // The button and a double-click both go through Accept, which checks the same rule as
            // Mark.
            use.Click += delegate { Accept(); };
            Controls.Add(use);
            NButton skip = new NButton(firstTime ? "Not now" : "Cancel", ButtonKind.Ghost);
            skip.Font = Theme.Body(9.75F);
            skip.SetBounds(use.Left - S(12) - S(120), ClientSize.Height - S(62), S(120), S(42));
            // Closing without a DialogResult leaves the modal result as Cancel and Chosen as null.
            skip.Click += delegate { Close(); };
            Controls.Add(skip);
            // Selected starts equal to current, so Use stays disabled until a different style is
            // picked; with no current style it stays disabled until any tile is picked.
            Mark();
        }

        /// <summary>
        /// Helper that makes a fixed-size label on the panel background and adds it straight to the
        /// form.
        /// </summary>
        NLabel Label(string text, Font font, Color color, int x, int y, int w, int h)
        {
            NLabel l = new NLabel();
            l.Text = text;
            l.Font = font;
            l.ForeColor = color;
            l.AutoSize = false;
            l.BackColor = Theme.PanelSolid;
            l.SetBounds(x, y, w, h);
            Controls.Add(l);
            return l;
        }

        void Mark()
        {
            foreach (Panel t in tiles) t.Invalidate();
            // Use is enabled only for a selection whose key differs from the installed one.
            if (use != null) use.Enabled = selected != null && (current == null || selected.Key != current.Key);
        }

        void Accept()
        {
            if (selected == null || (current != null && selected.Key == current.Key)) return;
            Chosen = selected;
            DialogResult = DialogResult.OK;
            Close();
        }

        void Drag(object sender, MouseEventArgs e)
        {
            // Only the left button starts a move.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Presses on bare form background move the window too.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Drag(this, e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel outline stands in for the window frame the borderless style removes.
            using (Pen pen = new Pen(Theme.LineStrong))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        protected override CreateParams CreateParams
        {
            // ORs one class-style bit into the window class before the handle is created.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }
    }

    // ---------------- Tiny JSON helpers around .NET serializer ----------------
    static class Json
    {
        static System.Web.Script.Serialization.JavaScriptSerializer Serializer()
        {
            // A new serializer is made for each call, with the length limit raised to int.MaxValue
            // so large documents are not rejected.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static Dictionary<string, object> Parse(string text)
        {
            // Invalid JSON throws here and is left to the caller; a valid non-object top level,
            // such as an array or a number, gives an empty dictionary.
            object o = Serializer().DeserializeObject(text);
            return o as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static string Write(object o) { return Serializer().Serialize(o); }

        /// <summary>
        /// A missing or null key gives ""; other values are formatted with the invariant culture,
        /// so 1.5 becomes "1.5" whatever the system locale is.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 0 for missing, null or unconvertible values: "12" gives 12, "abc" gives 0, and a
        /// decimal 2.7 rounds to 3.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Real booleans pass through; anything else counts as true only if it converts to a
        /// nonzero number, so "1" is true while "0" and "yes" are false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            return Long(d, key) != 0;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            return v as Dictionary<string, object>;
        }

        public static List<Dictionary<string, object>> Objs(Dictionary<string, object> d, string key)
        {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return output;
            var arr = v as System.Collections.IEnumerable;
            // A string is also IEnumerable, so it is excluded explicitly; only object elements are
            // kept and the others are dropped.
            if (arr == null || v is string) return output;
            foreach (object o in arr)
            {
                var child = o as Dictionary<string, object>;
                if (child != null) output.Add(child);
            }
            return output;
        }

        public static List<string> Strs(Dictionary<string, object> d, string key)
        {
            List<string> output = new List<string>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return output;
            // A lone string becomes a one-element list; in arrays, null elements are skipped and
            // the rest are formatted with the current culture.
            if (v is string) { output.Add((string)v); return output; }
            var arr = v as System.Collections.IEnumerable;
            if (arr == null) return output;
            foreach (object o in arr) if (o != null) output.Add(Convert.ToString(o));
            return output;
        }
    }

    // ---------------- Local settings ----------------
    class Settings
    {
        /// <summary>
        /// Defaults apply on first run and for any key missing from the file.
        /// </summary>
        public string GameFolder = "";
        public bool CloseOnPlay = true;
        public bool ClearCache = true;
        public bool CheckOnOpen = true;
        /// <summary>
        /// Tracks whether the user has already been offered the icon choice.
        /// </summary>
        public bool ExeAsked = false;

        static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorteria Launcher"); }
        }

        static string FilePath { get { return Path.Combine(Folder, "settings.json"); } }

        /// <summary>
        /// Any read or parse error is swallowed, leaving defaults plus whatever fields were filled
        /// before the failure.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                Dictionary<string, object> d = Json.Parse(File.ReadAllText(FilePath));
                s.GameFolder = Json.Str(d, "gameFolder");
                // The ContainsKey guards keep these defaults at true when a key is absent, since
                // Json.Bool alone would return false.
                if (d.ContainsKey("closeOnPlay")) s.CloseOnPlay = Json.Bool(d, "closeOnPlay");
                if (d.ContainsKey("clearCache")) s.ClearCache = Json.Bool(d, "clearCache");
                if (d.ContainsKey("checkOnOpen")) s.CheckOnOpen = Json.Bool(d, "checkOnOpen");
                s.ExeAsked = Json.Bool(d, "exeAsked");
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file with all five fields; errors are swallowed, so callers cannot
        /// tell whether the save succeeded.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["gameFolder"] = GameFolder;
                d["closeOnPlay"] = CloseOnPlay;
                d["clearCache"] = ClearCache;
                d["checkOnOpen"] = CheckOnOpen;
                d["exeAsked"] = ExeAsked;
                File.WriteAllText(FilePath, Json.Write(d));
            }
            catch { }
        }
    }
}
