using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>Base of the nine pages: a scrolling panel whose Content stack holds the cards top to bottom.</summary>
    public class Page : Panel
    {
        public readonly TableLayoutPanel Content;

        public Page()
        {
            AutoScroll = true;
            BackColor = Theme.Bg;
            Padding = new Padding(Theme.S(18), Theme.S(12), Theme.S(18), Theme.S(12));
            Content = Ui.Stack();
            Content.Dock = DockStyle.Top;
            Controls.Add(Content);
        }

        public void Add(Control c) { Ui.Add(Content, c, true); }

        /// <summary>The main window the page sits in.</summary>
        public MainForm Main { get { return (MainForm)FindForm(); } }

        /// <summary>Runs each time the page is shown.</summary>
        public virtual void OnActivated() { }
    }
}
