/*
 * Lists cleanup suggestions for the analyzed images by category, each with a count, and lets the
 * user check files in a thumbnail grid and pass them to a confirmed delete flow. BuildCats
 * rebuilds the category buttons from AppState, or offers to run the analysis while it is
 * incomplete. ShowCat fills the grid for one key and stores it in currentCat, which both methods
 * read to highlight the active button and to redisplay it after changes. UpdateSel turns the
 * checked set into a count and size label, and DeleteChecked forgets deleted paths and then
 * rebuilds and redisplays the current category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa {
    /// <summary>ניקוי בטוח בהצעות, כולל קטגוריית backed</summary>
    public class SafeCleanPage : Page {
        private readonly ThumbGrid grid;
        private readonly PreviewPane pane;
        private readonly FlowLayoutPanel cats;
        private readonly Label explain, selLbl;
        private readonly Panel bottom;
        /// <summary>
        /// Null until the first activation; the key also picks the highlighted button and turns on
        /// the all-copies guard in DeleteChecked.
        /// </summary>
        private string currentCat;
        public SafeCleanPage() {
            AutoScroll = false;
            // Content is removed and added back after the grid, pane and bottom bar because
            // WinForms docks the last-added controls first, so the top strip and the bottom bar
            // take their space before the grid fills the rest.
            Controls.Remove(Content);
            grid = new ThumbGrid { Dock = DockStyle.Fill };
            pane = new PreviewPane();
            // The bottom bar is 64 units high with the large font setting and 54 otherwise, scaled
            // through Theme.S.
            bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(AppSettings.Current.LargeFont ? 64 : 54), BackColor = Theme.Card, Padding = new Padding(10, 6, 10, 6) };
            Controls.Add(grid); Controls.Add(pane); Controls.Add(bottom); Controls.Add(Content);
            Content.Dock = DockStyle.Top;
            Add(Ui.PageHeader(Glyph.Shield, L.T("ניקוי בטוח של תמונות"), L.T("אלה הצעות בלבד, לבדיקה שלך. שום דבר לא נמחק אוטומטית, וכל מחיקה עוברת לסל המיחזור אחרי אישור כפול. הניתוח נעשה במחשב שלך.")));
            cats = new FlowLayoutPanel { AutoSize = true, FlowDirection = L.Flow, WrapContents = true, BackColor = System.Drawing.Color.Transparent, RightToLeft = RightToLeft.No };
            Add(cats);
            explain = Ui.Wrap("", 1000, Theme.Base, Theme.Muted);
            Add(explain);
            selLbl = Ui.Label("", Theme.Bold);
            var act = Ui.Row(
                Ui.Button(L.T("בדוק לפני מחיקה"), "danger", delegate { DeleteChecked(); }),
                Ui.Button(L.T("סמן את כל ההצעות"), "secondary", delegate { grid.CheckAll(true); }),
                Ui.Button("☐  " + L.T("נקה סימון"), "secondary", delegate { grid.CheckAll(false); }),
                selLbl); act.Dock = DockStyle.Fill;
            bottom.Controls.Add(act);
            grid.CheckedChangedDebounced += delegate { UpdateSel(); };
            // Each grid item's Tag holds its FileEntry, and only the first selected item is
            // previewed.
            grid.SelectedIndexChanged += delegate { if (grid.SelectedItems.Count > 0) pane.Show((FileEntry)grid.SelectedItems[0].Tag); };
            grid.DoubleClick += delegate { if (grid.SelectedItems.Count > 0) Ui.OpenPath(((FileEntry)grid.SelectedItems[0].Tag).Path); };
        }
        /// <summary>
        /// Only the first activation chooses "dups"; later activations rebuild the counts but leave
        /// the grid as it was.
        /// </summary>
        public override void OnActivated() { BuildCats(); if (currentCat == null) ShowCat("dups"); }
        /// <summary>
        /// Yields an empty sequence when no files are loaded, so the counts below come out as zero
        /// instead of failing.
        /// </summary>
        private IEnumerable<FileEntry> Images { get { return AppState.Files == null ? new FileEntry[0] : AppState.Files.Where(f => f.Kind == FileKind.Image); } }
        private void BuildCats() {
            cats.Controls.Clear();
            // Until the analysis is complete, only an analyze button and a note are shown, the
            // grid is emptied and no category buttons are built.
            if (!AppState.FullyAnalyzed) {
                cats.Controls.Add(Ui.Button(L.T("נתח את התמונות עכשיו"), "primary", delegate {
                    if (AppState.EnsureAnalyzed(this)) { BuildCats(); ShowCat(currentCat ?? "dups"); }
                }));
                cats.Controls.Add(Ui.Wrap(L.T("כדי למצוא כפולים, תמונות דומות, מטושטשות וכהות צריך לנתח את התמונות. הניתוח קורא את התמונות בלבד ולוקח כמה דקות."), 700, Theme.Base, Theme.Muted));
                explain.Text = ""; grid.Fill(new List<FileEntry>(), null, null);
                return;
            }
            var st = AppSettings.Current;
            // Counts only the extra copies, matching what ShowCat pre-checks: a group of three
            // identical files adds 2, while similar groups add all of their items.
            AddCat("dups", L.T("כפולים זהים"), AppState.ExactDups.Sum(g => g.Items.Count - 1));
            AddCat("similar", L.T("תמונות דומות"), AppState.Similar.Sum(g => g.Items.Count));
            // Negative sharpness or brightness values are left out; these filters must stay
            // identical to the ones in ShowCat, or the counts will not match the grids.
            AddCat("blurry", L.T("מטושטשות"), Images.Count(f => f.Analyzed && f.Sharpness >= 0 && f.Sharpness < st.BlurThreshold));
            AddCat("dark", L.T("כהות"), Images.Count(f => f.Analyzed && f.Brightness >= 0 && f.Brightness < st.DarkThreshold));
            AddCat("shots", L.T("צילומי מסך"), Images.Count(f => f.IsScreenshot));
            // With OldYears at 5, a file counts when its BestDate is more than five years before
            // the current time.
            AddCat("old", L.T("ישנות (מעל ") + st.OldYears + L.T(" שנים)"), Images.Count(f => f.BestDate < DateTime.Now.AddYears(-st.OldYears)));
            // Covers all of AppState.Media, not only images, and skips the scan when the catalog
            // is empty.
            AddCat("backed", L.T("מגובות ונבדקו"), Catalog.Count == 0 ? 0 : AppState.Media.Count(Catalog.IsBackedUp));
            cats.Controls.Add(Ui.Button(L.T("נתח מחדש"), "link", delegate { AppState.FullyAnalyzed = false; foreach (var f in Images) f.Analyzed = false; if (AppState.EnsureAnalyzed(this)) { BuildCats(); ShowCat(currentCat); } }));
        }
        private void AddCat(string key, string title, int count) {
            // currentCat is set before BuildCats runs, so the clicked button is rebuilt as the
            // primary one.
            var b = Ui.Button(title + "  (" + count.ToString("N0") + ")", key == currentCat ? "primary" : "secondary", delegate { ShowCat(key); BuildCats(); });
            b.RightToLeft = L.RtlYes;
            cats.Controls.Add(b);
        }
        private void ShowCat(string key) {
            currentCat = key;
            // The key is stored even before analysis, so the analyze button can reopen this
            // category once the analysis finishes.
            if (!AppState.FullyAnalyzed) return;
            var st = AppSettings.Current;
            switch (key) {
                case "dups":
                    explain.Text = L.T("קבצים שהתוכן שלהם זהה לגמרי, בית אחר בית (בדיקת SHA-256). בכל קבוצה הקובץ הראשון יישאר, והעותקים הנוספים מסומנים כהצעה.");
                    // The first file of each group is kept: for a group [A, B, C], A stays
                    // unchecked and B and C are pre-checked.
                    var keep = new HashSet<FileEntry>(AppState.ExactDups.Select(g => g.Items[0]));
                    grid.Fill(null, AppState.ExactDups, f => !keep.Contains(f)); break;
                case "similar":
                    explain.Text = L.T("תמונות שנראות כמעט אותו דבר, למשל כמה צילומים ברצף. הן לא זהות, ולכן שום דבר לא מסומן. בכל קבוצה הראשונה היא החדה ביותר. סמן בעצמך את מה שמיותר.");
                    grid.Fill(null, AppState.Similar, null); break;
                case "blurry":
                    explain.Text = L.T("תמונות שהניתוח מזהה כמטושטשות. זו הערכה, ולכן כדאי לעבור עליהן. אפשר לשנות את הרגישות בהגדרות.");
                    grid.Fill(Images.Where(f => f.Analyzed && f.Sharpness >= 0 && f.Sharpness < st.BlurThreshold).OrderBy(f => f.Sharpness).ToList(), null, null); break;
                case "dark":
                    explain.Text = L.T("תמונות כהות מאוד, למשל צילום בטעות בכיס. זו הערכה בלבד.");
                    grid.Fill(Images.Where(f => f.Analyzed && f.Brightness >= 0 && f.Brightness < st.DarkThreshold).OrderBy(f => f.Brightness).ToList(), null, null); break;
                case "shots":
                    explain.Text = L.T("צילומי מסך, לפי שם הקובץ או התיקייה שבה הם נמצאים.");
                    grid.Fill(Images.Where(f => f.IsScreenshot).OrderBy(f => f.BestDate).ToList(), null, null); break;
                case "old":
                    explain.Text = L.T("תמונות מלפני יותר מ-") + st.OldYears + L.T(" שנים. ישנות זה לא אומר מיותרות. מומלץ לגבות אותן ולא למחוק.");
                    grid.Fill(Images.Where(f => f.BestDate < DateTime.Now.AddYears(-st.OldYears)).OrderBy(f => f.BestDate).ToList(), null, null); break;
                case "backed":
                    explain.Text = L.T("תמונות וסרטונים שיש להם עותק בגיבוי, והעותק נבדק (SHA-256). אם צריך לפנות מקום, אלה הכי בטוחים להסרה מהמחשב.");
                    grid.Fill(AppState.Media.Where(Catalog.IsBackedUp).OrderBy(f => f.BestDate).ToList(), null, null); break;
            }
            // Runs after every fill because pre-checked items change the selection without raising
            // a check event here.
            UpdateSel();
        }
        private void UpdateSel() {
            var sel = grid.CheckedFiles();
            selLbl.Text = L.T("סומנו ") + sel.Count.ToString("N0") + L.T(" · אפשר לפנות ") + Fmt.Size(sel.Sum(x => x.Size));
        }
        private void DeleteChecked() {
            var sel = grid.CheckedFiles();
            if (currentCat == "dups") {
                // Stops before any deletion if every file of some duplicate group is checked, so
                // at least one copy always remains.
                foreach (var g in AppState.ExactDups) if (g.Items.All(sel.Contains)) {
                    Ui.Warn(this, L.T("באחת הקבוצות סומנו כל העותקים. צריך להשאיר לפחות עותק אחד מכל קבוצה."));
                    return;
                }
            }
            var paths = sel.Select(f => f.Path).ToList();
            // The confirmation title uses the explanation text up to its first period; state is
            // updated only when the flow reports success.
            if (DeleteFlow.Run(this, paths, L.T("ניקוי בטוח: ") + explain.Text.Split('.')[0])) {
                AppState.Forget(paths); BuildCats(); ShowCat(currentCat);
            }
        }
    }
}
