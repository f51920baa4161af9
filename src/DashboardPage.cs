/*
 * Builds the home page: a card estimating how much space can be freed, RAM and disk gauges, four
 * shortcut tiles, drive meters, backup status, a per-kind summary of the last scan and recent
 * actions. Build clears the content and recreates every control. It runs on each activation and on
 * every AppState.Changed while the page is visible. The reclaim estimate lives in static fields,
 * so it survives rebuilds; ShowReclaim reads it and, when it is missing or stale, recomputes it on
 * a background thread that reports back through BeginInvoke. SmartScan runs a scan and a
 * foreground analysis, then shows a result dialog that can lead to the "space" page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>
    /// דף הבית.
    /// יושב על ה"לב" של האפליקציה. במקום לחקור, אפשר להגיע לכל כלי מכאן.
    /// </summary>
    public class DashboardPage : Page
    {
        // הערכת נפח הניקוי האפשרי – מתוך נתוני הסריקה הקיימת
        private static long reclaimBytes = -1;
        /// <summary>
        /// Time of the last finished estimate; together with reclaimBytes, where -1 means no
        /// estimate yet, it decides whether ShowReclaim starts a new background run.
        /// </summary>
        private static DateTime reclaimTime = DateTime.MinValue;
        /// <summary>
        /// Set on the UI thread just before the worker starts and cleared by that worker in its
        /// finally block, so only one estimate is started at a time from ShowReclaim.
        /// </summary>
        private static bool reclaimRunning;

        public DashboardPage()
        {
            // The handler rebuilds only while the page is visible, so a hidden dashboard does not
            // recreate its controls on every state change.
            AppState.Changed += delegate
            {
                if (Visible) Build();
            };
        }

        /// <summary>
        /// Rebuilding on each activation refreshes the RAM, drive, backup and log figures, which
        /// are read only inside Build.
        /// </summary>
        public override void OnActivated() { Build(); }

        /// <summary>
        /// Wires the gauge animation to the amount label, shows the current estimate, and starts a
        /// background estimate when needed.
        /// </summary>
        private void ShowReclaim(Label amount, Label sub, GaugeAnim board)
        {
            // הסכום עולה בהדרגה יחד עם האנימציה
            board.Progress += delegate(double k)
            {
                // k scales the shown amount during the animation; with 200 MiB to free and k = 0.5
                // the label reads about 100 MiB. Below the 50 MiB threshold the label is left to
                // show.
                if (reclaimBytes >= 50 * 1048576L && !amount.IsDisposed)
                    amount.Text = Fmt.Size(reclaimBytes * k);
            };

            // Picks one of three states from reclaimBytes: unknown (-1), under 50 MiB (nothing
            // worth freeing), or an amount worth freeing.
            Action show = delegate
            {
                if (reclaimBytes < 0)
                {
                    // The unknown state loops the gauge until the estimate arrives and show runs
                    // again.
                    amount.Text = "…";
                    sub.Text = L.T("בודק כמה זיכרון אפשר לקבל (קריאה בלבד)...");
                    board.Loop = true;
                    board.Play();
                }
                else if (reclaimBytes < 50 * 1048576L)
                {
                    amount.Text = "✓";
                    sub.Text = L.T("המחשב נקי. כרגע אין מה לפנות.");
                    board.Loop = false;
                    board.Play();
                }
                else
                {
                    // Starts at zero; the Progress handler above raises the text toward Target as
                    // the gauge plays.
                    amount.Text = Fmt.Size(0);
                    sub.Text = L.T("אפשר לפנות בבטחה. שום דבר לא נמחק בלי אישור שלך.");
                    board.Target = reclaimBytes;
                    board.Loop = false;
                    board.Play();
                }
            };
            // Called at once so the card never stays blank while a background estimate runs.
            show();

            // אין הערכה עדכנית? – מחשבים אותה ברקע
            if (reclaimRunning || (reclaimBytes >= 0 && (DateTime.Now - reclaimTime).TotalMinutes < 3)) return;

            // Reached only when no run is active and the estimate is missing or at least 3 minutes
            // old; an estimate taken 2 minutes ago is reused as is.
            reclaimRunning = true;
            // The current file list is read here, on the UI thread, and handed to the worker.
            var files = AppState.Files;
            var t = new System.Threading.Thread(delegate()
            {
                // EndBackground is called only when BeginBackground reported true.
                bool bg = Native.BeginBackground();
                // Any exception from the analysis sets the estimate to 0, so the card shows the
                // clean state instead of looping.
                try
                {
                    var cats = Cleanup.Analyze(files);
                    reclaimBytes = cats.Sum(c => c.Bytes);
                    reclaimTime = DateTime.Now;
                }
                catch { reclaimBytes = 0; }
                finally
                {
                    if (bg) Native.EndBackground();
                    // Cleared in finally so a failed run does not block later estimates.
                    reclaimRunning = false;
                }
                try
                {
                    // A rebuild may have disposed these labels meanwhile; the check is repeated
                    // inside the posted call because disposal can happen after posting, and the
                    // outer catch swallows failures from BeginInvoke itself.
                    if (!amount.IsDisposed)
                        amount.BeginInvoke(new Action(delegate
                        {
                            if (!amount.IsDisposed) show();
                        }));
                }
                catch { }
            });
            // Marked as background so it does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>הבדיקה החכמה – סורקת, בודקת כמה זיכרון אפשר לקבל ושואלת מה לעשות.</summary>
        private void SmartScan()
        {
            // If the scan is not carried out (false), nothing else runs.
            if (!AppState.Scan(this, true)) return;

            // 1) כמה ניתן לקבל – קריאה בלבד, שום דבר לא נמחק
            reclaimBytes = -1;
            // reclaimBytes was set to -1 first; if the dialog returns null it stays -1, so the
            // next ShowReclaim starts a background estimate.
            var cats = ProgressDialog.Run(this, L.T("בודק כמה זיכרון אפשר לקבל (קריאה בלבד)..."), false,
                d => Cleanup.Analyze(AppState.Files));
            if (cats != null)
            {
                reclaimBytes = cats.Sum(c => c.Bytes);
                reclaimTime = DateTime.Now;
            }
            // The rebuild calls ShowReclaim, which finds a fresh estimate and starts no thread.
            Build();   // מעדכן את הכתובית בדף הבית

            // 2) מה יש בתיקיות – תמונות, וידאו, הורדות, מסמכים
            var all = AppState.Files;
            // The trailing backslash keeps the prefix test from matching sibling folders whose
            // names merely start the same way; trimming first avoids a doubled separator.
            string dl = AppPaths.Downloads.TrimEnd('\\') + "\\";
            // Materializes each query once so the count and byte sum come from the same list.
            Func<string, string, IEnumerable<FileEntry>, ScanResultForm.Row> mk = delegate(string glyph, string name, IEnumerable<FileEntry> q)
            {
                var l = q.ToList();
                return new ScanResultForm.Row { Glyph = glyph, Name = name, Count = l.Count, Bytes = l.Sum(f => f.Size) };
            };
            var rows = new List<ScanResultForm.Row>
            {
                mk(Glyph.Photo, FileTypes.KindName(FileKind.Image), all.Where(f => f.Kind == FileKind.Image)),
                mk(Glyph.Video, FileTypes.KindName(FileKind.Video), all.Where(f => f.Kind == FileKind.Video)),
                mk("\uE896", Origins.Downloads, all.Where(f => f.Path.StartsWith(dl, StringComparison.OrdinalIgnoreCase))),
                mk(Glyph.Doc, FileTypes.KindName(FileKind.Document), all.Where(f => f.Kind == FileKind.Document))
            };

            // Math.Max turns the -1 left after a null analysis into 0; the dialog is disposed
            // before navigating.
            using (var res = new ScanResultForm(Math.Max(0, reclaimBytes), rows, all.Count, all.Sum(f => f.Size)))
            {
                if (res.ShowDialog(FindForm()) != DialogResult.OK) return;
            }
            // Only an OK result leads to the "space" page.
            Main.Navigate("space");
        }

        private void Build()
        {
            // Every control is recreated, so labels captured by earlier ShowReclaim calls belong
            // to the cleared content.
            PageHelpers.Clear(Content);

            Add(new HeroBanner { Subline = L.T("מסדר · מגבה · נותן עוד זיכרון"), Headline = L.T("שלום, בוא נסדר ונגבה את המחשב שלך") });

            // צעד ראשון אחד ובהיר
            var ram = new GlowCard();
            var focH = Ui.Label(Glyph.Clean + "  " + L.T("קבל עוד זיכרון בבטחה"), new Font("Segoe UI", Theme.H1.Size + 4, FontStyle.Bold), Theme.Text);
            focH.TextAlign = ContentAlignment.MiddleCenter;
            focH.AutoSize = false;
            focH.Height = Theme.S(54);
            // Re-applies bold from the label's own family and size after it was created.
            focH.Font = new Font(focH.Font.FontFamily, focH.Font.Size, FontStyle.Bold);
            Ui.Add(ram.Body, focH, true);

            var board = new GaugeAnim();
            Ui.Add(ram.Body, board, true);

            var amount = Ui.Label("", new Font("Segoe UI", Theme.H1.Size + 10, FontStyle.Bold), Theme.Primary);
            amount.TextAlign = ContentAlignment.MiddleCenter;
            amount.AutoSize = false;
            amount.Height = Theme.S(56);
            Ui.Add(ram.Body, amount, true);
            var sub = Ui.Label("", Theme.Base, Theme.Muted);
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.AutoSize = false;
            sub.Height = Theme.S(48);
            Ui.Add(ram.Body, sub, true);

            // הצעד הברור היחיד בדף הבית
            var go = new PillButton(L.T("סרוק עכשיו"), Glyph.Search, Style.Green2, Style.Green1, delegate(object s, EventArgs ev) { SmartScan(); });
            Ui.Add(ram.Body, go, true);
            Add(ram);
            // Called after the labels and gauge exist, since it hooks this board's Progress event.
            ShowReclaim(amount, sub, board);

            // מדי מצב
            var gr = Ui.Grid(2);
            var gRam = new Gauge { Title = L.T("זיכרון (RAM)"), Caption = L.T("בשימוש") };
            long ramUsed, ramTotal;
            if (Native.Ram(out ramUsed, out ramTotal))
            {
                // Used over total gives a fraction, e.g. 6 GB of 16 GB is 0.375; when Native.Ram
                // fails the gauge gets -1.
                gRam.Value = (double)ramUsed / ramTotal;
                gRam.Detail = Fmt.Size(ramUsed) + " / " + Fmt.Size(ramTotal);
            }
            else gRam.Value = -1;

            var gDisk = new Gauge { Title = L.T("אחסון"), Caption = L.T("בשימוש") };
            // Prefers the drive whose name matches the system root and falls back to the first
            // ready drive.
            var d = PageHelpers.ReadyDrives()
                .FirstOrDefault(x => string.Equals(x.Name, PageHelpers.SystemRoot, StringComparison.OrdinalIgnoreCase))
                    ?? PageHelpers.ReadyDrives().FirstOrDefault();
            if (d != null)
            {
                long used = d.TotalSize - d.TotalFreeSpace;
                // Same fraction as RAM, from total minus free space.
                gDisk.Value = (double)used / d.TotalSize;
                gDisk.Detail = Fmt.Size(used) + " / " + Fmt.Size(d.TotalSize);
            }
            else gDisk.Value = -1;

            Ui.AddToGrid(gr, gRam);
            Ui.AddToGrid(gr, gDisk);
            Add(gr);

            // ארבע גישות ישירות
            var qa = Ui.Grid(4);
            var tint = Color.FromArgb(232, 244, 236);
            Ui.AddToGrid(qa, new ToolTile(Glyph.Clean, L.T("מנקה קבצי זבל"), Theme.Primary, tint, delegate(object s, EventArgs ev) { Main.Navigate("space"); }));
            Ui.AddToGrid(qa, new ToolTile(Glyph.Copy, L.T("מצא כפולים"), Theme.Primary, tint, delegate(object s, EventArgs ev) { Main.Navigate("safeclean"); }));
            Ui.AddToGrid(qa, new ToolTile(Glyph.Photo, L.T("נהל תמונות"), Theme.Primary, tint, delegate(object s, EventArgs ev) { Main.Navigate("photos"); }));
            Ui.AddToGrid(qa, new ToolTile(Glyph.Backup, L.T("גיבוי"), Theme.Primary, tint, delegate(object s, EventArgs ev) { Main.Navigate("backup"); }));
            Add(qa);

            var scanBtn = new PillButton(L.T("בדיקה חכמה"), Glyph.Search, Color.FromArgb(58, 63, 75), Color.FromArgb(22, 24, 29), delegate(object s, EventArgs ev) { SmartScan(); });
            Add(scanBtn);

            // כוננים + גיבוי
            var drow = Ui.Grid(2);
            var drives = Ui.Card(L.T("מצב הכוננים"));
            foreach (var drive in PageHelpers.ReadyDrives())
            {
                // Used fraction; the meter turns danger above 0.9, warning above 0.75, else
                // success, so 80% used shows warning.
                double used = 1.0 - (double)drive.TotalFreeSpace / drive.TotalSize;
                string label = "";
                // Reading the label may throw; it then stays empty.
                try { label = drive.VolumeLabel; } catch { }
                Ui.Add(drives.Body, Ui.Label(drive.Name.TrimEnd('\\') + "  " + label + "  ·  " + PageHelpers.DriveTypeName(drive), Theme.Bold), true);
                var pb = Ui.Meter(used, used > 0.9 ? Theme.Danger : used > 0.75 ? Theme.Warning : Theme.Success);
                pb.RightToLeft = L.RtlYes;
                Ui.Add(drives.Body, pb, true);
                Ui.Add(drives.Body, Ui.Label(L.T("פנוי ") + Fmt.Size(drive.TotalFreeSpace) + L.T(" מתוך ") + Fmt.Size(drive.TotalSize) + "  (" + (used * 100).ToString("0") + L.T("% בשימוש)"), Theme.Small, Theme.Muted), true);
            }
            Ui.AddToGrid(drow, drives);

            var settings = AppSettings.Current;
            var bk = Ui.Card(L.T("מצב הגיבוי"));
            if (settings.LastBackup == DateTime.MinValue)
            {
                Ui.Add(bk.Body, Ui.Row(Ui.IconLabel(Glyph.Warn, Theme.Warning), Ui.Label(L.T("עדיין לא בוצע גיבוי"), Theme.Bold, Theme.Warning)), true);
                Ui.Add(bk.Body, Ui.Wrap(L.T("מומלץ לגבות לפני כל ניקוי, מחיקה או העברה של קבצים."), 420, Theme.Base, Theme.Muted), true);
            }
            else
            {
                // Success is judged by the stored result text starting with the localized word for
                // it.
                bool ok = settings.LastBackupResult.StartsWith(L.T("הצליח"));
                Ui.Add(bk.Body, Ui.Row(Ui.IconLabel(ok ? Glyph.Check : Glyph.Warn, ok ? Theme.Success : Theme.Warning), Ui.Label(L.T("גיבוי אחרון: ") + Fmt.DateTime(settings.LastBackup), Theme.Bold)), true);
                Ui.Add(bk.Body, Ui.Wrap(settings.LastBackupResult, 420, Theme.Small, Theme.Muted), true);
                // A backup older than 7 days adds a warning line.
                if ((DateTime.Now - settings.LastBackup).TotalDays > 7)
                    Ui.Add(bk.Body, Ui.Label(L.T("עברו יותר משבוע מהגיבוי האחרון"), Theme.Base, Theme.Warning), true);
            }
            Ui.Add(bk.Body, Ui.Label(L.T("קבצים מגובים שנבדקו: ") + Catalog.Count, Theme.Base), true);
            // Only "daily" and "weekly" are named; any other value shows as off.
            Ui.Add(bk.Body, Ui.Label(L.T("גיבוי אוטומטי: ") + (settings.BackupSchedule == "daily" ? L.T("כל יום") : settings.BackupSchedule == "weekly" ? L.T("כל שבוע") : L.T("כבוי")), Theme.Base, Theme.Muted), true);
            Ui.Add(bk.Body, Ui.Row(Ui.Button(L.T("גבה עכשיו"), "success", delegate(object s, EventArgs ev) { Main.Navigate("backup"); })), true);
            Ui.AddToGrid(drow, bk);

            // מה יש כאן – סיכום לפי סוגי קבצים
            var what = Ui.Card(L.T("מה יש בתיקיות שלך"));
            // A null file list means no scan has run yet.
            if (AppState.Files == null)
            {
                Ui.Add(what.Body, Ui.Wrap(L.T("עוד לא נסרק. הסריקה רק קוראת את רשימת הקבצים ולא משנה שום דבר."), 420, Theme.Base, Theme.Muted), true);
                Ui.Add(what.Body, Ui.Row(Ui.Button(L.T("סרוק עכשיו"), "primary", delegate(object s, EventArgs ev) { AppState.Scan(this); })), true);
            }
            else
            {
                var lv = Ui.List(L.T("סוג"), 170, L.T("קבצים"), 90, L.T("נפח"), 110, L.T("מגובים"), 90);
                lv.Height = Theme.S(190);
                // Groups are ordered by total size, largest first.
                foreach (var g in AppState.Files.GroupBy(f => f.Kind).OrderByDescending(g => g.Sum(x => x.Size)))
                {
                    var it = new ListViewItem(FileTypes.KindName(g.Key));
                    it.SubItems.Add(g.Count().ToString("N0"));
                    it.SubItems.Add(Fmt.Size(g.Sum(x => x.Size)));
                    // With an empty catalog each row shows "0" without checking files one by one.
                    it.SubItems.Add(Catalog.Count == 0 ? "0" : g.Count(Catalog.IsBackedUp).ToString("N0"));
                    lv.Items.Add(it);
                }
                Ui.Add(what.Body, lv, true);
                Ui.Add(what.Body, Ui.Label(L.T("נסרק ב-") + Fmt.DateTime(AppState.ScanTime) + " · " + AppState.Files.Count.ToString("N0") + L.T(" קבצים"), Theme.Small, Theme.Muted), true);
                Ui.Add(what.Body, Ui.Row(Ui.Button(L.T("סרוק מחדש"), "secondary", delegate(object s, EventArgs ev) { AppState.Scan(this); })), true);
            }
            Ui.AddToGrid(drow, what);

            // פעולות אחרונות
            var act = Ui.Card(L.T("פעולות אחרונות"));
            var pending = new List<Journal>();
            // Keeps journals that are unfinished, not fully undone, still have pending items and
            // are not of type "delete"; any exception leaves the list empty.
            try { pending = Journal.All().Where(j => !j.Finished && !j.UndoneAll && j.CountPending > 0 && j.Type != "delete").ToList(); } catch { }
            if (pending.Count > 0)
                Ui.Add(act.Body, Ui.Row(Ui.IconLabel(Glyph.Warn, Theme.Warning), Ui.Label(pending.Count + L.T(" פעולות לא הסתיימו"), Theme.Bold, Theme.Warning), Ui.Button(L.T("המשך או בטל"), "link", delegate(object s, EventArgs ev) { JournalDialog.Show(this); })), true);
            var log = ActionLog.Read(6);
            if (log.Count == 0) Ui.Add(act.Body, Ui.Label(L.T("עדיין אין פעולות."), Theme.Base, Theme.Muted), true);
            // The first field is cut to 16 characters and the third to 90 characters plus an
            // ellipsis.
            foreach (var e in log)
                Ui.Add(act.Body, Ui.Wrap(e[0].Substring(0, Math.Min(16, e[0].Length)) + "  ·  " + e[1] + ": " + (e[2].Length > 90 ? e[2].Substring(0, 90) + "…" : e[2]), 440, Theme.Small, Theme.Text), true);
            // The full log is reached through the "settings" page.
            Ui.Add(act.Body, Ui.Row(Ui.Button(L.T("יומן מלא"), "link", delegate(object s, EventArgs ev) { Main.Navigate("settings"); })), true);
            Ui.AddToGrid(drow, act);
            Add(drow);
        }
    }
}
