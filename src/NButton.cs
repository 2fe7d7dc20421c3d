/*
 * Draws a custom push button whose look comes from Kind, together with hover, pressed, enabled,
 * selected and focus state. The mouse handlers set only the hover and down flags and invalidate
 * the control, and OnPaint turns those flags into colours. The content follows one of three
 * layouts. An Icon, when present, is drawn alone and centred. Otherwise a Sub produces a two-line
 * block, optionally under a BigIcon. Otherwise the single text line is drawn, optionally with a
 * Pip and left alignment. Enter and Space reach the same OnClick as a mouse click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dorteria
{
    // A hand-drawn button: focusable, with room for its text and an optional
    // second line or picture.
    internal class NButton : Control
    {
        /// <summary>
        /// Kind picks the fill, outline and ink colours in OnPaint; any value not listed in the
        /// switch gets the ghost style.
        /// </summary>
        public ButtonKind Kind;
        /// <summary>
        /// Only the Tab, Chip and Link kinds read Selected.
        /// </summary>
        public bool Selected;
        /// <summary>
        /// Sub is not drawn at all when Icon is set.
        /// </summary>
        public string Sub;             // second line: version, timing, "restart"...
        public Image Icon;             // optional picture, e.g. the edit pencil
        /// <summary>
        /// BigIcon is drawn only when Sub is set and the button is taller than 90 scaled units.
        /// </summary>
        public Image BigIcon;          // a picture above the text, e.g. a class icon
        /// <summary>
        /// AlignLeft applies only to the plain single-line layout, which is used when there is
        /// neither an Icon nor a Sub.
        /// </summary>
        public bool AlignLeft;         // tab buttons: text from the left, not centred
        public bool Pip;               // a small gold dot at the right (a tab waiting on a key)
        private bool hover, down;
        /// <summary>
        /// Radius is in unscaled units; the Play, Chip, Window and Close kinds replace it with
        /// their own value.
        /// </summary>
        public int Radius = 6;

        public NButton(string text, ButtonKind kind)
        {
            Text = text; Kind = kind;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            Font = Theme.Semibold(9.75f);
            Cursor = Theme.Hand;
            // A real, named control, focusable by the keyboard (and Narrator):
            // mouse and keyboard land on the same place and do the same thing.
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            // OnTextChanged keeps this in step with later changes to Text.
            AccessibleName = text;
        }

        /// <summary>
        /// PerformClick does nothing while the button is disabled, so callers need not check
        /// Enabled first.
        /// </summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears down, so the pressed shade does not stick when the button is
        /// released outside the control.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button shows the pressed shade.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Theme.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { AccessibleName = Text; Invalidate(); base.OnTextChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        // Enter and Space press it, like any button.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Marking the key handled keeps it from being processed further once it has clicked
            // the button.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // One pixel is taken off each dimension so the outline and focus dots stay inside the
            // control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill = Color.Transparent, line = Color.Transparent, ink = ForeColor;
            int radius = Theme.S(Radius);
            switch (Kind)
            {
                case ButtonKind.Primary:
                    fill = hover ? Theme.PlayHover : Theme.Play; line = Theme.Accent; ink = Theme.Cream; break;
                case ButtonKind.Success:
                    fill = Color.FromArgb(26, 79, 209, 127); line = Color.FromArgb(100, 79, 209, 127); ink = Theme.GoodText; break;
                case ButtonKind.Play:
                    fill = Enabled ? (hover ? Theme.PlayHover : Theme.Play) : Color.FromArgb(42, 31, 61);
                    line = Color.FromArgb(128, 255, 224, 138);
                    ink = Enabled ? Theme.Cream : Theme.Muted; radius = Theme.S(8f); break;
                case ButtonKind.Tab:
                    fill = Selected ? Color.FromArgb(51, 165, 107, 255) : (hover ? Color.FromArgb(31, 165, 107, 255) : Color.Transparent);
                    ink = (Selected || hover) ? Theme.Heading : Theme.Soft; break;
                case ButtonKind.Chip:     // a row of choices: many, small
                    fill = Selected ? Color.FromArgb(51, 165, 107, 255) : (hover ? Color.FromArgb(25, 165, 107, 255) : Color.Transparent);
                    line = Selected ? Theme.Accent : Color.FromArgb(64, 160, 110, 230);
                    // Half the height as radius gives fully round ends.
                    ink = Selected ? Theme.Heading : Theme.Soft; radius = Height / 2; break;
                case ButtonKind.Window: fill = hover ? Color.FromArgb(20, 255, 255, 255) : Color.Transparent; radius = 0; ink = Theme.Soft; break;
                case ButtonKind.Close: fill = hover ? Color.FromArgb(179, 38, 30) : Color.Transparent; radius = 0; ink = hover ? Color.White : Theme.Soft; break;
                case ButtonKind.Link:
                    fill = Selected ? Color.FromArgb(51, 165, 107, 255) : (hover ? Color.FromArgb(40, 165, 107, 255) : Color.FromArgb(150, 13, 8, 22));
                    line = Selected ? Theme.Accent : (hover ? Color.FromArgb(140, 165, 107, 255) : Color.FromArgb(56, 160, 110, 230));
                    ink = (Selected || hover) ? Theme.Heading : Theme.Soft; break;
                default:                  // ghost
                    fill = hover ? Color.FromArgb(41, 165, 107, 255) : Color.Transparent;
                    line = Color.FromArgb(77, 160, 110, 230); break;
            }
            // Disabled buttons grey their ink, except Play, which already chose its disabled ink
            // above.
            if (!Enabled && Kind != ButtonKind.Play) ink = Theme.Muted;
            // While pressed, the fill's alpha rises by 40 and is capped at 255, with its RGB kept;
            // for example, a selected tab goes from 51 to 91.
            if (down && Enabled) fill = Color.FromArgb(Math.Min(255, fill.A + 40), fill);

            using (GraphicsPath path = Theme.Round(r, radius))
            {
                // Zero-alpha fills and outlines are skipped rather than drawn invisibly.
                if (fill.A > 0) using (SolidBrush f = new SolidBrush(fill)) g.FillPath(f, path);
                if (line.A > 0) using (Pen p = new Pen(line)) g.DrawPath(p, path);
                // Where you are, from the keyboard.
                if (Focused && ShowFocusCues) using (Pen p = new Pen(Theme.AccentText) { DashStyle = DashStyle.Dot })
                    g.DrawPath(p, path);
            }
            // The selected top tab carries an accent bar underneath.
            if (Kind == ButtonKind.Tab && Selected)
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                    g.FillRectangle(b, Theme.S(6f), Height - Theme.S(3f), Width - Theme.S(12f), Theme.S(2f));
            if (Icon != null)
            {
                // The icon is the height minus 14, capped at 18; for example, a 28-unit-high
                // button at scale 1 gets a 14-pixel icon.
                int isz = Math.Min(Height - Theme.S(14f), Theme.S(18f));
                g.DrawImage(Icon, (Width - isz) / 2, (Height - isz) / 2, isz, isz);
            }
            else if (Sub != null)
            {
                int mx = Theme.S(14f);
                using (Font smallFont = Theme.Body(8.5f, FontStyle.Regular))
                {
                    // Measuring "Ag" gives a line height that covers both ascenders and descenders
                    // for each font.
                    int thh = TextRenderer.MeasureText("Ag", Font).Height, shh = TextRenderer.MeasureText("Ag", smallFont).Height;
                    // A big picture above a second pair of lines (the class tabs): the tab
                    // grows rather than the picture, so every class button is the same size.
                    bool roomy = Height > Theme.S(90f);
                    int bigSz = roomy && BigIcon != null ? Theme.S(34f) : 0;
                    // This is the height of the whole stacked block; for example, a 34 picture, a
                    // 10 gap, a 17 line, a 2 gap and a 15 line make 78, and by = (Height−78)/2
                    // centres it vertically.
                    int bh = bigSz + (bigSz > 0 ? Theme.S(10f) : 0) + thh + Theme.S(2f) + shh;
                    int by = (Height - bh) / 2;
                    // Roomy buttons centre both lines; shorter ones start them at the left margin
                    // mx.
                    TextFormatFlags af = roomy ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default;
                    if (bigSz > 0) { g.DrawImage(BigIcon, (Width - bigSz) / 2, by, bigSz, bigSz); by += bigSz + Theme.S(10f); }
                    TextRenderer.DrawText(g, Text, Font, new Rectangle(mx, by, Width - mx * 2, thh), ink, af | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                    TextRenderer.DrawText(g, Sub, smallFont, new Rectangle(mx, by + thh + Theme.S(2f), Width - mx * 2, shh), Theme.Muted, af | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                }
            }
            else
            {
                // The dot sits 16 units in from the right edge and is centred vertically; the
                // left-aligned text below stops 22 units short of the edge to leave it room.
                if (Pip)
                    using (SolidBrush b = new SolidBrush(Theme.GoldBright))
                        g.FillEllipse(b, Width - Theme.S(16f), (Height - Theme.S(7f)) / 2, Theme.S(7f), Theme.S(7f));
                if (AlignLeft)
                {
                    Rectangle tr = new Rectangle(Theme.S(12f), 0, Width - Theme.S(12f) - (Pip ? Theme.S(22f) : Theme.S(6f)), Height);
                    TextRenderer.DrawText(g, Text, Font, tr, ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                else
                    TextRenderer.DrawText(g, Text, Font, r, ink, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
