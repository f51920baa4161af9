using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>The smart check's result: what is in the folders, and how much can be freed. OK goes to free space.</summary>
    public class ScanResultForm : Form
    {
        public class Row
        {
            public string Glyph, Name;
            public int Count;
            public long Bytes;
        }

        public ScanResultForm(long reclaimBytes, List<Row> rows, int files, long bytes)
        {
            Text = L.T("תוצאות הבדיקה החכמה");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = L.RtlYes; RightToLeftLayout = L.Rtl;
            Font = Theme.Base; BackColor = Theme.Card;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var s = Ui.Stack();
            s.Padding = new Padding(Theme.S(20));
            Ui.Add(s, Ui.Label(L.T("הבדיקה הסתיימה"), Theme.H1, Theme.Text));
            Ui.Add(s, Ui.Label(L.T("נבדקו ") + files.ToString("N0") + L.T(" קבצים · ") + Fmt.Size(bytes), Theme.Base, Theme.Muted));
            var grid = Ui.Grid(2);
            foreach (var r in rows)
            {
                var card = Ui.Card(null);
                Ui.Add(card.Body, Ui.Row(Ui.IconLabel(r.Glyph, Theme.Primary), Ui.Label(r.Name, Theme.Bold)));
                Ui.Add(card.Body, Ui.Label(r.Count.ToString("N0") + L.T(" קבצים · ") + Fmt.Size(r.Bytes), Theme.Base, Theme.Muted));
                card.Width = Theme.S(260);
                Ui.AddToGrid(grid, card);
            }
            Ui.Add(s, grid, true);
            Ui.Add(s, Ui.Label(L.T("אפשר לפנות בבטחה: ") + Fmt.Size(reclaimBytes), Theme.H2, Theme.Primary));
            Ui.Add(s, Ui.Wrap(L.T("שום דבר לא נמחק. במסך 'עוד זיכרון' תבחר מה לנקות ותאשר."), 520, Theme.Small, Theme.Muted));
            var ok = Ui.Button(L.T("קבל עוד זיכרון"), "success", delegate { DialogResult = DialogResult.OK; });
            var close = Ui.Button(L.T("סגור"), "secondary", delegate { DialogResult = DialogResult.Cancel; });
            Ui.Add(s, Ui.Row(ok, close));
            Controls.Add(s);
            AcceptButton = ok; CancelButton = close;
        }
    }
}
