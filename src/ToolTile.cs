/*
 * Draws a clickable launcher card: a large glyph in the upper half and a bold title below, on a
 * rounded fill derived from Tint. Hover, focus and resize changes repaint it, and one handler runs
 * on a click or on Enter or Space.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>Large launcher card.</summary>
    public class ToolTile : Control
    {
        private bool hover;
        public string Glyph;
        public Color Accent, Tint;

        public ToolTile(string glyph, string title, Color accent, Color tint, EventHandler onClick)
        {
            this.Glyph = glyph;
            this.Text = title;
            this.Accent = accent;
            this.Tint = tint;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.Transparent;
            this.Height = Theme.S(150);
            this.Margin = new Padding(Theme.S(7));
            this.Cursor = Cursors.Hand;
            this.TabStop = true;
            AccessibleName = title; AccessibleRole = AccessibleRole.PushButton;
            this.Click += onClick;
            this.MouseEnter += delegate { hover = true; Invalidate(); };
            this.MouseLeave += delegate { hover = false; Invalidate(); };
            // Enter and Space call the handler directly with EventArgs.Empty instead of raising
            // Click.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) onClick(this, EventArgs.Empty); };
            // Focus changes must repaint because the outline is drawn in full Accent only while
            // Focused.
            GotFocus += delegate { Invalidate(); }; LostFocus += delegate { Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // Dark mode darkens Tint by 0.6 and light mode lightens it; hover lightens that result
            // by another 0.3.
            Color bg = AppSettings.Current.DarkMode ? ControlPaint.Dark(Tint, 0.6f) : ControlPaint.Light(Tint, 0.6f);
            Color border = AppSettings.Current.DarkMode ? ControlPaint.Dark(Tint, 0.75f) : Tint;
            if (hover) bg = ControlPaint.Light(bg, 0.3f);
            // Unfocused, the outline uses Accent at alpha 120 of 255, about 47% opaque.
            Style.FillCard(g, r, Theme.S(18), bg, border, Focused ? Accent : Color.FromArgb(120, Accent));
            // The glyph font is IconBig plus 4 points, so 32 or 34 points; its band starts S(12)
            // down and spans half the height.
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush b = new SolidBrush(Accent))
            using (Font big = new Font(Theme.IconBig.FontFamily, Theme.IconBig.Size + 4))
                g.DrawString(Glyph, big, b, new RectangleF(0, Theme.S(12), Width, Height * 0.5f), sf);
            // The title band starts at 52% of the height and is inset S(6) on each side.
            using (SolidBrush txt = new SolidBrush(Theme.Text))
            using (StringFormat centered = L.Format(StringAlignment.Center, StringAlignment.Center))
                g.DrawString(Text, Theme.Bold, txt, new RectangleF(Theme.S(6), Height * 0.52f, Width - Theme.S(12), Height * 0.45f), centered);
        }
    }
}
