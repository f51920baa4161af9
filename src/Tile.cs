using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>A launcher card of the Tools page: the ToolTile with a line that says what the tool does.</summary>
    public class Tile : ToolTile
    {
        private readonly string subtitle;

        public Tile(string glyph, string title, string subtitle, Color accent, EventHandler onClick)
            : base(glyph, title, accent, ControlPaint.LightLight(accent), onClick)
        {
            this.subtitle = subtitle;
            Height = Theme.S(190);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var b = new SolidBrush(Theme.Muted))
            using (var sf = L.Format(StringAlignment.Center, StringAlignment.Near))
                e.Graphics.DrawString(subtitle, Theme.Small, b, new RectangleF(Theme.S(8), Height * 0.82f, Width - Theme.S(16), Height * 0.17f), sf);
        }
    }
}
