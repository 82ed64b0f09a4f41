/*
 * Custom WinForms pieces for the launcher's dark look: Apply asks the desktop window manager for a
 * dark title bar, and the control subclasses draw their own borders, bars, word mark and character
 * tiles. Every painted control turns on DoubleBuffered and ResizeRedraw, so a resize repaints the
 * whole surface without flicker or stale edges. AccentProgress and CharacterTile keep their state
 * in properties, but only Value repaints by itself, so a caller that changes a tile's properties
 * must invalidate the tile to see them.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ArchlordLauncher
{
    public static class WindowChrome
    {
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Reading form.Handle creates the window if it does not exist yet. The returned HRESULT is
        /// ignored, so a system that rejects attribute 20 also just keeps its title bar.
        /// </summary>
        public static void Apply(Form form)
        {
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE. Without dwmapi (older Windows, Mono on Linux)
            // the title bar stays as it is.
            int dark = 1;
            try { DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int)); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }

    public class SoftButton : Button
    {
        // Hover and press shade the button's own colour, so primary and plain buttons keep their tone.
        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // FlatAppearance colours apply only with FlatStyle.Flat, and setting BackColor after
            // construction is what fills them in.
            FlatAppearance.MouseOverBackColor = ControlPaint.Light(BackColor, 0.3f);
            FlatAppearance.MouseDownBackColor = ControlPaint.Dark(BackColor, 0.1f);
        }
    }

    public class SoftPanel : Panel
    {
        public SoftPanel() { DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the client area,
            // since DrawRectangle draws them at x + width and y + height.
            using (Pen border = new Pen(Color.FromArgb(45, 54, 50))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }

    public class AccentProgress : Control
    {
        private int value;
        public AccentProgress() { DoubleBuffered = true; ResizeRedraw = true; }
        /// <summary>
        /// Clamped to 0..100, so 150 is stored as 100 and -5 as 0.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush track = new SolidBrush(Color.FromArgb(35, 48, 43))) e.Graphics.FillRectangle(track, ClientRectangle);
            // Multiplying before dividing keeps the fraction: Width 300 at 42 gives 300 * 42 / 100
            // = 126 pixels, whereas 42 / 100 alone would be 0 in integer maths.
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(112, 177, 153))) e.Graphics.FillRectangle(bar, 0, 0, Width * value / 100, Height);
        }
    }

    public class BrandMark : Control
    {
        public BrandMark() { DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The word mark is taken from names the code already holds: the namespace and the hero.
            string name = typeof(BrandMark).Namespace.Replace("Launcher", "").ToUpperInvariant();
            // With the present names this yields "ARCHLORD" and "ORIGINS", so renaming the
            // namespace or the OriginsHero class changes the drawn text.
            string line = typeof(OriginsHero).Name.Replace("Hero", "").ToUpperInvariant();
            using (Font big = new Font("Segoe UI", 24, FontStyle.Bold))
            using (Font small = new Font("Segoe UI", 10, FontStyle.Bold))
            {
                // NoPrefix prints an ampersand as it is instead of turning it into an underlined
                // mnemonic.
                TextRenderer.DrawText(e.Graphics, name, big, new Point(0, 2), ForeColor, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, line, small, new Point(4, 48), Color.FromArgb(112, 177, 153), TextFormatFlags.NoPrefix);
            }
        }
    }

    /// <summary>The panel behind the link buttons. No art ships, so it is painted plainly.</summary>
    public class OriginsHero : Panel
    {
        public OriginsHero() { BackColor = Color.FromArgb(29, 33, 32); DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A 3-pixel accent strip along the bottom edge, drawn over the background that the
            // base Panel paints.
            using (SolidBrush line = new SolidBrush(Color.FromArgb(112, 177, 153))) e.Graphics.FillRectangle(line, 0, Height - 3, Width, 3);
        }
    }

    public class CharacterTile : Control
    {
        public string SlotLabel { get; set; }
        public string Portrait { get; set; }
        public string CharacterName { get; set; }
        public int Level { get; set; }
        public bool Selected { get; set; }
        public CharacterTile() { DoubleBuffered = true; ResizeRedraw = true; Cursor = Cursors.Hand; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TextFormatFlags centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            using (SolidBrush fill = new SolidBrush(Selected ? Color.FromArgb(31, 61, 50) : Color.FromArgb(35, 40, 38))) g.FillRectangle(fill, ClientRectangle);
            // The 1-pixel inset with Width - 3 keeps the thicker selected pen, which is centred on
            // the outline, inside the control.
            using (Pen border = new Pen(Selected ? Color.FromArgb(112, 177, 153) : Color.FromArgb(57, 72, 63), Selected ? 2 : 1)) g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
            TextRenderer.DrawText(g, SlotLabel, Font, new Rectangle(4, 8, Width - 8, 20), Color.FromArgb(169, 177, 172), centered);
            Image portrait = ClassPortraits.Get(Portrait);
            // The portrait is centred horizontally, so a 140-pixel tile puts the 80-pixel image at
            // x = 30. An unlisted key returns null, as "" does in the tests, and leaves the gap
            // empty.
            if (portrait != null) g.DrawImage(portrait, new Rectangle((Width - 80) / 2, 34, 80, 80));
            // An empty or null name shows a dash and drops the level line, so a free slot never
            // shows "Level 0".
            bool empty = string.IsNullOrEmpty(CharacterName);
            TextRenderer.DrawText(g, empty ? "—" : CharacterName, Font, new Rectangle(4, 122, Width - 8, 22), Color.WhiteSmoke, centered);
            if (!empty) TextRenderer.DrawText(g, "Level " + Level, Font, new Rectangle(4, 146, Width - 8, 20), Color.FromArgb(169, 177, 172), centered);
            // A disabled tile (no account, or a slot known to be empty) is dimmed as a whole.
            if (!Enabled) using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 21, 23, 23))) g.FillRectangle(dim, ClientRectangle);
        }
    }
}
