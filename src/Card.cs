using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>A rounded white card with an optional title and subtitle; callers fill Body.</summary>
    public class Card : TableLayoutPanel
    {
        public readonly TableLayoutPanel Body;
        /// <summary>A strip of this colour along the top, when set.</summary>
        public Color Accent = Color.Empty;

        public Card(string title, string subtitle)
        {
            ColumnCount = 1;
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Theme.Card;
            Padding = new Padding(Theme.S(16), Theme.S(12), Theme.S(16), Theme.S(12));
            Margin = new Padding(Theme.S(6));
            DoubleBuffered = true;
            if (!string.IsNullOrEmpty(title)) Ui.Add(this, Ui.Label(title, Theme.H2, Theme.Text), true);
            if (!string.IsNullOrEmpty(subtitle)) Ui.Add(this, Ui.Wrap(subtitle, 900, Theme.Small, Theme.Muted), true);
            Body = Ui.Stack();
            Ui.Add(this, Body, true);
        }

        protected virtual Color Outline { get { return Color.Transparent; } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Bg);
            Style.FillCard(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(12), Theme.Card, Theme.Border, Outline);
            if (Accent != Color.Empty)
                using (var b = new SolidBrush(Accent)) e.Graphics.FillRectangle(b, Theme.S(12), 0, Width - Theme.S(24), Theme.S(4));
        }
    }

    /// <summary>The card that holds the home page's one main step, outlined in the brand green.</summary>
    public class GlowCard : Card
    {
        public GlowCard() : base(null, null) { }

        protected override Color Outline { get { return Style.Green2; } }
    }
}
