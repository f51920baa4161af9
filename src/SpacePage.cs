/*
 * Works out how much disk space can be reclaimed from the shared file scan and lets the user
 * choose cleanup categories, large files and duplicates to remove. OnActivated reuses the last
 * analysis unless the scan object changed or ten minutes passed. Analyze runs Cleanup.Analyze
 * under a progress dialog, records what it analyzed and when, then calls Build, which recreates
 * every control on the page. The checks dictionary links each category to its checkbox, and both
 * UpdateDonut and Clean read it. Clean confirms, may drop the recycle bin, enforces the delete
 * limit, runs the cleanup, removes vanished paths from the shared scan and analyzes again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>מקבלים עוד זיכרון: ניקוי, כפולים, קבצים גדולים.</summary>
    public class SpacePage : Page
    {
        /// <summary>
        /// Stays null until the first Analyze, and OnActivated treats null as never analyzed.
        /// </summary>
        List<CleanupCategory> cats;
        readonly Dictionary<CleanupCategory, CheckBox> checks = new Dictionary<CleanupCategory, CheckBox>();
        Donut donut;
        /// <summary>
        /// Compared by reference, so a new Files list forces a fresh analysis even if its contents
        /// match, while changes made inside the same list object do not.
        /// </summary>
        object analyzedFor;
        DateTime analyzedAt;

        /// <summary>
        /// Staleness example: analyzed at 10:00, so returning at 10:09 reuses the result and
        /// returning at 10:11 analyzes again.
        /// </summary>
        public override void OnActivated()
        {
            // לא בודקים מחדש על כל מעבר בין מסכים.
            if (cats != null && ReferenceEquals(analyzedFor, AppState.Files)
                && DateTime.Now - analyzedAt < TimeSpan.FromMinutes(10)) return;
            Analyze();
        }

        void Analyze()
        {
            cats = ProgressDialog.Run(this, L.T("בודק כמה זיכרון אפשר לקבל (קריאה בלבד)..."),
                false, d => Cleanup.Analyze(AppState.Files));
            // A null result becomes an empty list so that Build, UpdateDonut and Clean can iterate
            // and sum without null checks.
            if (cats == null) cats = new List<CleanupCategory>();
            analyzedFor = AppState.Files;
            analyzedAt = DateTime.Now;
            Build();
        }

        void Build()
        {
            PageHelpers.Clear(Content);
            // The dictionary is cleared together with the controls; otherwise checkboxes from an
            // earlier analysis would still be counted by UpdateDonut and Clean.
            checks.Clear();
            Add(Ui.PageHeader(Glyph.Clean, L.T("קבל עוד זיכרון במחשב"),
                L.T("קבצים מיותרים ובטוחים למחיקה. שום דבר לא נמחק לפני שתסמן ותאשר.")));

            var grid = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, RightToLeft = L.RtlYes,
                BackColor = Color.Transparent,
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var cl = Ui.Card(L.T("מה אפשר לנקות"));
            foreach (var c in cats)
            {
                // Label example: "name · 1.2 GB (3,400 files)", with the count left out when the
                // category lists no files; a box starts checked only if the category is checked by
                // default and has bytes.
                var cb = Ui.Check(c.Name + "  ·  " + Fmt.Size(c.Bytes)
                    + (c.Files.Count > 0 ? "  (" + c.Files.Count.ToString("N0") + L.T(" קבצים)") : ""),
                    c.DefaultChecked && c.Bytes > 0);
                cb.Font = Theme.Bold;
                // Zero-byte categories are shown but cannot be ticked.
                cb.Enabled = c.Bytes > 0;
                cb.CheckedChanged += (s, e) => UpdateDonut();
                checks[c] = cb;

                var cat = c;
                Ui.Add(cl.Body, Ui.Row(cb, Ui.Button(L.T("פרטים"), "link", (s, e) => ShowDetails(cat))), true);
                Ui.Add(cl.Body, Ui.Wrap(c.Description + (c.Permanent ? L.T("  ·  נמחק לצמיתות") : L.T("  ·  עובר לסל המיחזור")),
                    700, Theme.Small, c.IsRecycleBin ? Theme.Danger : Theme.Muted), true);
            }
            Ui.Add(cl.Body, Ui.Row(
                Ui.Button(L.T("נקה עכשיו בבטחה"), "success", (s, e) => Clean()),
                Ui.Button("☑  " + L.T("סמן הכול"), "secondary", (s, e) =>
                {
                    // Select-all skips disabled, permanent and recycle-bin categories, so those
                    // can only be ticked one at a time.
                    foreach (var kv in checks)
                        if (kv.Value.Enabled && !kv.Key.Permanent && !kv.Key.IsRecycleBin) kv.Value.Checked = true;
                }),
                Ui.Button("☐  " + L.T("נקה סימון"), "secondary", (s, e) =>
                {
                    foreach (var kv in checks) kv.Value.Checked = false;
                }),
                Ui.Button(L.T("בדוק שוב"), "secondary", (s, e) => Analyze())), true);
            cl.Dock = DockStyle.Fill;
            grid.Controls.Add(cl, 0, 0);

            var dc = Ui.Card(null);
            donut = new Donut { Color = Theme.Success, Caption = L.T("ניתן לפנות") };
            Ui.Add(dc.Body, donut);
            grid.Controls.Add(dc, 1, 0);
            Add(grid);
            // Must come after donut is assigned above, since UpdateDonut writes to it.
            UpdateDonut();

            // קבצים גדולים
            var big = Ui.Card(L.T("הקבצים הגדולים בתיקיות שלך"),
                L.T("מעל 100MB. כדאי לבדוק אם עדיין צריך אותם, או להעביר אותם לדיסק חיצוני."));
            if (AppState.Files == null)
            {
                Ui.Add(big.Body, Ui.Row(Ui.Button(L.T("סרוק כדי למצוא קבצים גדולים"), "primary", (s, e) =>
                {
                    // The page is rebuilt only when the scan reports success, and the rebuild then
                    // takes the else branch with the file list.
                    if (AppState.Scan(this)) Build();
                })));
            }
            else
            {
                var lv = Ui.List(new object[] { L.T("קובץ"), 300, L.T("גודל"), 100, L.T("תיקייה"), 380, L.T("גיבוי"), 110 });
                lv.CheckBoxes = true;
                lv.Height = Theme.S(360);
                // Keeps files over 100 MiB (104,857,600 bytes), largest first, and shows at most
                // 60 of them.
                foreach (var f in AppState.Files.Where(x => x.Size > 100 * 1048576L).OrderByDescending(x => x.Size).Take(60))
                {
                    var it = new ListViewItem(f.Name);
                    it.SubItems.Add(Fmt.Size(f.Size));
                    it.SubItems.Add(f.Folder);
                    it.SubItems.Add(Catalog.IsBackedUp(f) ? L.T("✓ מגובה") : L.T("לא מגובה"));
                    // The FileEntry kept in Tag is cast back by the double-click handler, the view
                    // switch and the delete button.
                    it.Tag = f;
                    lv.Items.Add(it);
                }
                lv.DoubleClick += (s, e) => { if (lv.SelectedItems.Count > 0) Ui.ShowInFolder(((FileEntry)lv.SelectedItems[0].Tag).Path); };
                Ui.Add(big.Body, Ui.ViewSwitch(lv, x => ((FileEntry)x.Tag).Path, 1));
                Ui.Add(big.Body, lv);
                Ui.Add(big.Body, Ui.Row(Ui.CheckAllButton(lv), Ui.CheckAllButton(lv, false),
                    Ui.Button(L.T("מחק מסומנים..."), "danger", (s, e) =>
                    {
                        // Only checked rows are deleted; on success the paths leave the shared
                        // scan and the page is rebuilt, but the cleanup categories are not
                        // analyzed again.
                        var paths = lv.CheckedItems.Cast<ListViewItem>().Select(i => ((FileEntry)i.Tag).Path).ToList();
                        if (DeleteFlow.Run(this, paths, L.T("מחיקת קבצים גדולים")))
                        {
                            AppState.Forget(paths);
                            Build();
                        }
                    }),
                    Ui.Button(L.T("העבר לדיסק אחר: סידור חכם"), "secondary", (s, e) => Main.Navigate("organize")),
                    Ui.Label(L.T("לחיצה כפולה פותחת את מיקום הקובץ"), Theme.Small, Theme.Muted)));
            }
            Add(big);

            // כפולים
            var dup = Ui.Card(L.T("כפולים"));
            // The summary appears only after full analysis has produced duplicate groups; the
            // saving is the sum of Wasted over all groups.
            if (AppState.FullyAnalyzed && AppState.ExactDups != null)
            {
                Ui.Add(dup.Body, Ui.Label(L.T("נמצאו ") + AppState.ExactDups.Count + L.T(" קבוצות של קבצים זהים. אפשר לחסוך ")
                    + Fmt.Size(AppState.ExactDups.Sum(g => g.Wasted)) + "."));
                Ui.Add(dup.Body, Ui.Row(Ui.Button(L.T("עבור על הכפולים"), "primary", (s, e) => Main.Navigate("safeclean")),
                    Ui.Button(L.T("כפולים בכל סוגי הקבצים (כלים מתקדמים)"), "link", (s, e) => Main.Navigate("tools"))));
            }
            else
            {
                Ui.Add(dup.Body, Ui.Row(Ui.Button(L.T("חפש תמונות וסרטונים כפולים"), "primary", (s, e) =>
                {
                    if (AppState.EnsureAnalyzed(this)) Build();
                })));
            }
            Add(dup);

            var other = Ui.Card(L.T("עוד דרכים לקבל זיכרון"));
            Ui.Add(other.Body, Ui.Row(
                Ui.Button(L.T("הסרת תוכנות"), "secondary", (s, e) => Ui.OpenUninstall()),
                Ui.Button(L.T("ניקוי הדיסק של Windows"), "secondary", (s, e) =>
                {
                    // A failure to start the tool is ignored so the page keeps working.
                    try { System.Diagnostics.Process.Start("cleanmgr.exe"); } catch { }
                }),
                Ui.Button(L.T("הגדרות האחסון של Windows"), "secondary", (s, e) => Ui.OpenPath("ms-settings:storagesense"))));
            Add(other);
        }

        void UpdateDonut()
        {
            // Example: 300 MB selected out of 1.2 GB gives a fraction of 0.25; a total of zero
            // gives 0 instead of dividing by zero.
            long sel = checks.Where(k => k.Value.Checked).Sum(k => k.Key.Bytes);
            long total = cats.Sum(c => c.Bytes);
            donut.Center = Fmt.Size(sel);
            donut.Fraction = total > 0 ? (double)sel / total : 0;
            donut.Invalidate();
        }

        void ShowDetails(CleanupCategory c)
        {
            using (var f = new Form())
            {
                f.Text = c.Name;
                f.RightToLeft = L.RtlYes;
                f.Width = Theme.S(800);
                f.Height = Theme.S(520);
                f.StartPosition = FormStartPosition.CenterParent;
                f.Font = Theme.Base;
                // Left-to-right so that file paths read correctly inside the right-to-left form.
                var lb = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, RightToLeft = RightToLeft.No };
                // At most 5000 entries are listed; the recycle bin gets a summary line instead.
                foreach (var x in c.Files.Take(5000)) lb.Items.Add(x);
                if (c.IsRecycleBin) lb.Items.Add(L.T("סל המיחזור: ") + Fmt.Size(c.Bytes));
                f.Controls.Add(lb);
                f.ShowDialog(this);
            }
        }

        void Clean()
        {
            var sel = checks.Where(k => k.Value.Checked).Select(k => k.Key).ToList();
            if (sel.Count == 0) { Ui.Info(this, L.T("סמן קודם מה לנקות.")); return; }
            long total = sel.Sum(c => c.Bytes);
            string msg = L.T("לנקות ") + Fmt.Size(total) + "?\n\n"
                + string.Join("\n", sel.Select(c => "• " + c.Name + " (" + Fmt.Size(c.Bytes) + ")"
                    + (c.Permanent ? L.T(" · לצמיתות") : L.T(" · לסל המיחזור"))));
            if (!Ui.Ask(this, msg, true)) return;

            if (sel.Any(c => c.IsRecycleBin))
            {
                string w = Ui.Prompt(this, L.T("ריקון סל המיחזור"),
                    L.T("ריקון סל המיחזור הוא סופי, ואחריו אי אפשר לשחזר.\nכדי לאשר, הקלד: רוקן"), false);
                // Cancelling or typing anything other than the word drops only the recycle bin,
                // and the rest of the selection is still cleaned.
                if (w == null || w.Trim() != L.T("רוקן")) { sel.RemoveAll(c => c.IsRecycleBin); Ui.Info(this, L.T("סל המיחזור לא ירוקן.")); }
            }

            // Only files from non-permanent categories count toward the limit; with a limit of
            // 1000 and 1,200 such files, the user is warned and nothing is cleaned.
            var all = sel.Where(c => !c.Permanent).SelectMany(c => c.Files).ToList();
            if (all.Count > AppSettings.Current.DeleteLimit)
            {
                Ui.Warn(this, L.T("יותר מדי קבצים בבת אחת (") + all.Count + L.T("). אפשר להעלות את המגבלה בהגדרות."));
                return;
            }

            // Read here, before the dialog starts, so the lambda passes a plain handle value
            // instead of touching the control.
            IntPtr h = Handle;
            var result = ProgressDialog.Run(this, L.T("מנקה..."), true, d =>
                Cleanup.Clean(sel, h, d.Control, p => d.ReportOp(L.T("מנקה"), p)));
            // A null result shows no message.
            if (result != null) Ui.Info(this, result);
            // What was cleaned leaves the shared scan too, or the screenshots category would offer it again.
            AppState.Forget(sel.SelectMany(c => c.Files).Where(p => !System.IO.File.Exists(p)).ToList());
            // The page is analyzed again after every attempt, so the sizes shown reflect what is
            // left on disk.
            Analyze();
        }
    }
}
