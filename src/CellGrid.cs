/*
 * Provides three custom-painted pieces: Card, a panel whose background is a filled, optionally
 * outlined rounded rectangle; NLabel, a transparent label preset to the theme's text colour and
 * body font; and CellGrid, which lays out its Cells as equal tiles in as many columns as fit.
 * CellGrid.Measure must run before painting or hit-testing, because it is the only place each
 * Cell.Box is set. OnPaint and the mouse handlers read those boxes. The mouse handlers track the
 * hovered cell, which drives the cursor, the tooltip and the accent border, and a click opens the
 * cell's Url through Program.Open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dorteria
{
    /* Hand-drawn tiles: a control of our own is the only place real rounded
       corners can be (WinForms buttons can't). */
    internal class Card : Panel
    {
        /// <summary>
        /// A Border with zero alpha suppresses the outline entirely (see OnPaintBackground).
        /// </summary>
        public Color Fill = Theme.Panel, Border = Theme.Line;
        /// <summary>
        /// Radius is in unscaled units and goes through Theme.S at paint time, so it tracks the
        /// display scale.
        /// </summary>
        public int Radius = 10;                       // dp
        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The transparent back colour lets the base background show in the corners that fall
            // outside the rounded path.
            BackColor = Color.Transparent;
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // With SupportsTransparentBackColor set, the base call paints what lies behind the
            // control before the rounded shape goes on top.
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off the width and height so the right and bottom edges of the
            // outline land inside the control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = Theme.Round(r, Theme.S(Radius)))
            {
                using (SolidBrush b = new SolidBrush(Fill)) g.FillPath(b, p);
                if (Border.A > 0) using (Pen pen = new Pen(Border)) g.DrawPath(pen, p);
            }
        }
    }

    // A quiet inscription: transparent, no mnemonics, GDI text.
    internal class NLabel : Label
    {
        public NLabel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            Font = Theme.Body(9.75f);
            UseMnemonic = false;
            // This selects GDI (TextRenderer) text drawing instead of GDI+.
            UseCompatibleTextRendering = false;
        }
    }

    /*
     * Rows of tiles: the add-ons (on/off state), the updates (the version
     * moving), the characters (who is here and how far on).
     */

    // One link per tile, opening on a click when the tile has one.
    internal class CellGrid : Control
    {
        public class Cell
        {
            public string Text = "", Sub = "";
            public string Url = "";                       // opens on a click, if set
            public Color Color = Theme.Text;
            public bool Dim;
            /// <summary>
            /// Box is written by Measure and read by OnPaint and At; it stays empty until Measure
            /// runs.
            /// </summary>
            public Rectangle Box;
        }

        public List<Cell> Cells = new List<Cell>();
        /// <summary>
        /// Empty changes the layout and painting only when the grid was built with slots = true.
        /// </summary>
        public int Empty;                              // picture slots nothing has landed in yet
        private readonly bool slots;                   // a gallery of pictures, not lines of text
        private ToolTip tip = new ToolTip();
        /// <summary>
        /// Holds the cell under the pointer, or null; OnPaint compares against it to draw the
        /// accent border.
        /// </summary>
        private Cell over;

        public CellGrid(bool slots)
        {
            this.slots = slots;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(25, 18, 38);
        }

        private int CellW { get { return Theme.S(slots ? 168 : 196); } }
        private int CellH { get { return Theme.S(slots ? 30 : 42); } }

        public int Measure(int w)
        {
            // The column count is how many minimum-width cells fit with gaps between them; for
            // example, w = 600 at scale 1 gives (600+6)/(196+6) = 3 columns, and w = 400 gives 2.
            int gap = Theme.S(6f), cols = Math.Max(1, (w + gap) / (CellW + gap));
            // Cells are stretched to use up the spare width, so 600 gives (600−12)/3 = 196 and 400
            // gives (400−6)/2 = 197.
            int cellW = (w - gap * (cols - 1)) / cols;
            for (int i = 0; i < Cells.Count; i++)
                Cells[i].Box = new Rectangle((i % cols) * (cellW + gap), (i / cols) * (CellH + gap), cellW, CellH);
            // This is a ceiling division, so 7 cells in 3 columns take 3 rows, and no cells take 0
            // rows and a height of 0.
            int rows = (Cells.Count + cols - 1) / cols;
            int total = rows * CellH + Math.Max(0, rows - 1) * gap;
            // This reserves the 16-unit caption line that OnPaint draws at the bottom, plus a
            // 4-unit gap when tiles sit above it.
            if (slots && Empty > 0) total += (Cells.Count > 0 ? Theme.S(4f) : 0) + Theme.S(16f);
            // The grid never reports less than one caption line of height, even when it is empty.
            return Math.Max(total, Theme.S(16f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Font name = Theme.Body(8.75f)) using (Font sub = Theme.Body(7.75f))
            {
                foreach (Cell c in Cells)
                {
                    // Tiles outside the invalidated region are skipped.
                    if (!c.Box.IntersectsWith(e.ClipRectangle)) continue;
                    Rectangle r = c.Box;
                    using (GraphicsPath p = Theme.Round(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Theme.S(5f)))
                    {
                        using (SolidBrush b = new SolidBrush(c.Dim ? Color.FromArgb(20, 15, 30) : Color.FromArgb(34, 25, 52))) g.FillPath(b, p);
                        // The accent border marks only hovered tiles that have a link; other tiles
                        // are outlined in their own colour at alpha 70, or in a darker shade when
                        // dimmed.
                        using (Pen pen = new Pen(c == over && c.Url != "" ? Theme.Accent : (c.Dim ? Color.FromArgb(40, 32, 58) : Color.FromArgb(70, c.Color))))
                            g.DrawPath(pen, p);
                    }
                    Color ink = c.Dim ? Theme.Muted : c.Color;
                    int pad = Theme.S(8f);
                    // The two-line layout is used only for text grids whose cell has a Sub; slot
                    // tiles always show one centred line.
                    if (c.Sub != "" && !slots)
                    {
                        TextRenderer.DrawText(g, c.Text, name, new Rectangle(r.X + pad, r.Y + Theme.S(4f), r.Width - pad * 2, Theme.S(18f)),
                            ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                        TextRenderer.DrawText(g, c.Sub, sub, new Rectangle(r.X + pad, r.Y + Theme.S(22f), r.Width - pad * 2, Theme.S(16f)),
                            Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                    }
                    else
                        TextRenderer.DrawText(g, c.Text, name, new Rectangle(r.X + pad, r.Y, r.Width - pad * 2, r.Height),
                            ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                // This caption fills the strip that Measure reserved at the bottom, so it depends
                // on Height matching the value Measure returned.
                if (slots && Empty > 0)
                    TextRenderer.DrawText(g, Empty + " empty slot" + (Empty == 1 ? "" : "s"), sub,
                        new Rectangle(0, Height - Theme.S(16f), Width, Theme.S(16f)), Theme.Muted, TextFormatFlags.SingleLine);
            }
        }

        /// <summary>
        /// The first tile whose box holds the point wins; the result is null between tiles or
        /// before Measure has run.
        /// </summary>
        private Cell At(Point pt) { foreach (Cell c in Cells) if (c.Box.Contains(pt)) return c; return null; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cell c = At(e.Location);
            // Nothing changes until the pointer crosses into a different tile (or off all tiles),
            // so the tooltip and repaint are not redone on every pixel.
            if (c == over) return;
            over = c;
            Cursor = (c != null && c.Url != "") ? Theme.Hand : Cursors.Default;
            // The tooltip repeats the text, adds the Sub on a second line, and adds a note when
            // the tile is dimmed.
            tip.SetToolTip(this, c == null ? "" : c.Text + (c.Sub != "" ? "\n" + c.Sub : "") + (c.Dim ? "\n(not yet)" : ""));
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); over = null; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Cell c = At(e.Location);
            if (c != null && c.Url != "") Program.Open(c.Url);
        }
    }

}
