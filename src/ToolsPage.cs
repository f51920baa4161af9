/*
 * Builds a page of tool tiles, each bound to a private handler that asks for a folder, file or
 * password, runs the heavy work inside ProgressDialog.Run and then shows the result in a modal
 * form or a message. Handlers stop quietly when a browse, a prompt or a progress run yields null.
 * The duplicate, large-file and suspicious-file views share one pattern: each row keeps its
 * FileEntry in Tag, a double-click reveals that file, and deletion goes through DeleteFlow.Run
 * before rows are pruned. Scans and comparisons receive the progress dialog's cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace PrivoRa
{
    public class ToolsPage : Page
    {
        /// <summary>
        /// Lays out twelve tiles in a four-column grid in the order added. The restore, recycle-bin
        /// and uninstall tiles call shared helpers directly, and the rest call the handlers below.
        /// </summary>
        public ToolsPage()
        {
            Add(Ui.PageHeader(Glyph.Tools, L.T("כלים מתקדמים"), L.T("בדיקות, השוואות, דחיסה, הצפנה, דוחות, ושחזור של כל פעולה שבוצעה.")));
            var g = Ui.Grid(4);
            Ui.AddToGrid(g, new Tile(Glyph.Copy, L.T("בדיקת כפילויות"), L.T("בכל סוגי הקבצים, בתיקייה לבחירתך"), Theme.Primary, (s, e) => FindDups()));
            Ui.AddToGrid(g, new Tile(Glyph.Compare, L.T("השוואת תיקיות"), L.T("מה חסר, מה שונה ומה זהה"), Theme.Primary, (s, e) => CompareFolders()));
            Ui.AddToGrid(g, new Tile(Glyph.Large, L.T("קבצים גדולים"), L.T("300 הקבצים הגדולים בתיקייה"), Theme.Primary, (s, e) => LargeFiles()));
            Ui.AddToGrid(g, new Tile(Glyph.Shield, L.T("קבצים חשודים"), L.T("קבצים מוסווים, סיומות כפולות וסקריפטים"), Theme.Danger, (s, e) => SuspiciousFiles()));
            Ui.AddToGrid(g, new Tile(Glyph.Restore, L.T("שחזור והמשך פעולות"), L.T("ביטול סידור, מחיקה או העתקה"), Theme.Success, (s, e) => JournalDialog.Show(this)));
            Ui.AddToGrid(g, new Tile(Glyph.Zip, L.T("דחיסה ל-ZIP"), L.T("דחוס תיקייה לקובץ אחד"), Theme.Warning, (s, e) => Zip()));
            Ui.AddToGrid(g, new Tile(Glyph.Zip, L.T("חילוץ ZIP"), L.T("פתח קובץ ZIP לתיקייה"), Theme.Warning, (s, e) => Unzip()));
            Ui.AddToGrid(g, new Tile(Glyph.Lock, L.T("הצפנת קובץ"), L.T("AES-256 עם סיסמה"), Theme.Danger, (s, e) => Encrypt()));
            Ui.AddToGrid(g, new Tile(Glyph.Lock, L.T("פענוח קובץ"), L.T("פתיחת קובץ מוצפן"), Theme.Danger, (s, e) => Decrypt()));
            Ui.AddToGrid(g, new Tile(Glyph.Report, L.T("דוח חכם"), L.T("סיכום נפחים, כפולים וגיבוי"), Theme.Primary, (s, e) => Report()));
            Ui.AddToGrid(g, new Tile(Glyph.Recycle, L.T("סל המיחזור"), L.T("שחזור קבצים שנמחקו"), Theme.Success, (s, e) => Ui.OpenRecycleBin()));
            Ui.AddToGrid(g, new Tile(Glyph.Apps, L.T("הסרת תוכנות"), L.T("לוח הבקרה של Windows"), Theme.Muted, (s, e) => Ui.OpenUninstall()));
            Add(g);
        }

        /// <summary>
        /// Scans the chosen folder tree and groups files with identical content through
        /// Duplicates.Exact. It then opens a review grid in which the first item of each group is
        /// kept and the other copies are offered for deletion.
        /// </summary>
        private void FindDups()
        {
            var dir = Ui.BrowseFolder(this, L.T("באיזו תיקייה לחפש כפולים? (כולל תתי-תיקיות)"), null);
            if (dir == null) return;
            var groups = ProgressDialog.Run(this, L.T("מחפש קבצים זהים (השוואת תוכן מלאה)..."), false, d =>
            {
                // The scan phase passes -1 as the fraction because no total exists yet. The
                // comparison phase passes a/b, for example 30 of 120 gives 0.25, and Math.Max
                // keeps b at least 1.
                var all = Scanner.Scan(new[] { dir }, null, d.Control.Cts.Token, p => d.Report(L.T("סורק: ") + p.Files + L.T(" קבצים"), -1, p.Current));
                return Duplicates.Exact(all, d.Control.Cts.Token, (a, b) => d.Report(L.T("משווה: ") + a + " / " + b, (double)a / Math.Max(1, b), null));
            });
            if (groups == null) return;
            if (groups.Count == 0) { Ui.Info(this, L.T("לא נמצאו קבצים כפולים.")); return; }
            using (var f = new Form())
            {
                // The title sums Wasted over all groups to show how much space deleting the extra
                // copies would free.
                f.Text = L.T("כפולים · ") + groups.Count + L.T(" קבוצות · אפשר לחסוך ") + Fmt.Size(groups.Sum(x => x.Wasted));
                f.RightToLeft = L.RtlYes; f.Width = Theme.S(1000); f.Height = Theme.S(700);
                f.StartPosition = FormStartPosition.CenterParent; f.Font = Theme.Base;
                var grid = new ThumbGrid { Dock = DockStyle.Fill };
                var keep = new HashSet<FileEntry>(groups.Select(x => x.Items[0]));
                var bottom = Ui.Row(Ui.Button("☑  " + L.T("סמן הכול"), "secondary", (s, e) => grid.CheckAll(true)), Ui.Button("☐  " + L.T("נקה סימון"), "secondary", (s, e) => grid.CheckAll(false)),
                    Ui.Button(L.T("בדוק לפני מחיקה"), "danger", (s, e) =>
                    {
                        var sel = grid.CheckedFiles();
                        // Refuses to delete when any group has every one of its items checked, so
                        // at least one copy per group survives. For example, checking all three
                        // files of a three-file group blocks deletion, while checking two of them
                        // passes.
                        if (groups.Any(x => x.Items.All(sel.Contains)))
                        { Ui.Warn(f, L.T("באחת הקבוצות סומנו כל העותקים. צריך להשאיר לפחות עותק אחד.")); return; }
                        // The form closes only when DeleteFlow.Run returns true. Otherwise the
                        // grid stays open so the user can adjust the selection.
                        if (DeleteFlow.Run(f, sel.Select(x => x.Path).ToList(), L.T("מחיקת כפולים"))) f.Close();
                    }), Ui.Label(L.T("הקובץ הראשון בכל קבוצה יישאר. העותקים הנוספים מסומנים כהצעה."), Theme.Base, Theme.Muted));
                bottom.Dock = DockStyle.Bottom;
                f.Controls.Add(grid); f.Controls.Add(bottom);
                f.Shown += (s, e) => grid.Fill(null, groups, x => !keep.Contains(x));
                // Only the first selected item is revealed, and its Tag must be a FileEntry.
                grid.DoubleClick += (s, e) => { if (grid.SelectedItems.Count > 0) Ui.ShowInFolder(((FileEntry)grid.SelectedItems[0].Tag).Path); };
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Asks for two folders and whether to compare file contents or only sizes, then runs
        /// Tools.CompareFolders. Files only in A, files only in B and differing files are listed,
        /// while identical files appear only as a count in the title.
        /// </summary>
        private void CompareFolders()
        {
            var a = Ui.BrowseFolder(this, L.T("תיקייה ראשונה (א)"), null);
            if (a == null) return;
            var b = Ui.BrowseFolder(this, L.T("תיקייה שנייה (ב)"), null);
            if (b == null) return;
            var deep = Ui.Ask(this, L.T("להשוות גם את התוכן של כל קובץ? (איטי יותר אבל מדויק. אחרת ההשוואה היא לפי גודל)"), false);
            var r = ProgressDialog.Run(this, L.T("משווה תיקיות..."), false, d => Tools.CompareFolders(a, b, deep, d.Control.Cts.Token));
            if (r == null) return;
            using (var f = new Form())
            {
                f.Text = L.T("השוואה: ") + r.Same + L.T(" זהים · ") + r.Different.Count + L.T(" שונים · ") + r.OnlyA.Count + L.T(" רק בא' · ") + r.OnlyB.Count + L.T(" רק בב'");
                f.RightToLeft = L.RtlYes; f.Width = Theme.S(900); f.Height = Theme.S(620);
                f.StartPosition = FormStartPosition.CenterParent; f.Font = Theme.Base;
                var lv = Ui.List(L.T("קובץ"), 620, L.T("מצב"), 200); lv.Dock = DockStyle.Fill;
                // Rows are added in groups: only-in-A first, then only-in-B, then differing files.
                // The list's order follows this.
                foreach (var x in r.OnlyA) lv.Items.Add(new ListViewItem(new[] { x, L.T("רק בא'") }));
                foreach (var x in r.OnlyB) lv.Items.Add(new ListViewItem(new[] { x, L.T("רק בב'") }));
                foreach (var x in r.Different) lv.Items.Add(new ListViewItem(new[] { x, L.T("שונה") }));
                var bottom = Ui.Row(Ui.Button(L.T("העתק לב' את מה שחסר בה"), "primary", (s, e) =>
                {
                    // Each path that is only in A is a relative path, joined to both roots so the
                    // copy lands at the same relative place under B. SafeLen gives 0 when the
                    // source size cannot be read, so building the list does not throw.
                    var items = r.OnlyA.Select(x => new JournalItem { Source = Path.Combine(a, x), Dest = Path.Combine(b, x), Action = "copy", Size = SafeLen(Path.Combine(a, x)) }).ToList();
                    // An empty list or a declined confirmation returns without creating a journal.
                    if (items.Count == 0 || !Ui.Ask(f, L.T("להעתיק ") + items.Count + L.T(" קבצים לב'? כל קובץ ייבדק אחרי ההעתקה."), false)) return;
                    // The journal is created from the items before copying starts, and
                    // CopyEngine.Execute then works from that journal rather than from the raw
                    // list.
                    var j = Journal.Create("copy", L.T("השלמת חוסרים מ-") + a + L.T(" אל ") + b, items);
                    var rep = ProgressDialog.Run(f, L.T("מעתיק..."), true, d => CopyEngine.Execute(j, d.Control, p => d.ReportOp(L.T("מעתיק"), p)));
                    // A null report means the copy run produced nothing to summarize, so no
                    // message is shown.
                    if (rep != null) Ui.Info(f, rep.Summary(L.T("הועתקו")));
                }), Ui.Label(L.T("א: ") + a + L.T("    ב: ") + b, Theme.Small, Theme.Muted));
                bottom.Dock = DockStyle.Bottom;
                f.Controls.Add(lv); f.Controls.Add(bottom);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Any exception from FileInfo yields 0, so a missing or unreadable file reports size zero
        /// instead of aborting the caller.
        /// </summary>
        static long SafeLen(string p) { try { return new FileInfo(p).Length; } catch { return 0; } }

        /// <summary>
        /// Scans a folder, which the picker starts at the user's home, and lists the 300 largest
        /// files with checkboxes so they can be deleted.
        /// </summary>
        private void LargeFiles()
        {
            var dir = Ui.BrowseFolder(this, L.T("באיזו תיקייה לחפש קבצים גדולים?"), AppPaths.UserHome);
            if (dir == null) return;
            var files = ProgressDialog.Run(this, L.T("סורק..."), false, d => Scanner.Scan(new[] { dir }, null, d.Control.Cts.Token, p => d.Report(L.T("נמצאו ") + p.Files + L.T(" קבצים"), -1, p.Current)));
            if (files == null) return;
            using (var f = new Form())
            {
                f.Text = L.T("הקבצים הגדולים ב-") + dir; f.RightToLeft = L.RtlYes; f.Width = Theme.S(1000); f.Height = Theme.S(650);
                f.StartPosition = FormStartPosition.CenterParent; f.Font = Theme.Base;
                var lv = Ui.List(L.T("קובץ"), 330, L.T("גודל"), 100, L.T("סוג"), 120, L.T("תאריך"), 100, L.T("תיקייה"), 330); lv.Dock = DockStyle.Fill; lv.CheckBoxes = true;
                // Sorts by size descending before Take(300). A folder with fewer files shows all
                // of them.
                foreach (var x in files.OrderByDescending(x => x.Size).Take(300))
                {
                    var it = new ListViewItem(new[] { x.Name, Fmt.Size(x.Size), FileTypes.KindName(x.Kind), Fmt.Date(x.Modified), x.Folder });
                    it.Tag = x; lv.Items.Add(it);
                }
                lv.DoubleClick += (s, e) => { if (lv.SelectedItems.Count > 0) Ui.ShowInFolder(((FileEntry)lv.SelectedItems[0].Tag).Path); };
                var bottom = Ui.Row(Ui.ViewSwitch(lv, x => ((FileEntry)x.Tag).Path, 1), Ui.CheckAllButton(lv, true), Ui.CheckAllButton(lv, false), Ui.Button(L.T("מחק מסומנים..."), "danger", (s, e) =>
                {
                    var paths = lv.CheckedItems.Cast<ListViewItem>().Select(i => ((FileEntry)i.Tag).Path).ToList();
                    // After deletion, only rows whose file no longer exists are removed, so files
                    // that DeleteFlow left in place stay listed. CheckedItems is copied with
                    // ToList first, because removing items changes that live collection.
                    if (DeleteFlow.Run(f, paths, L.T("מחיקת קבצים גדולים")))
                        foreach (var it in lv.CheckedItems.Cast<ListViewItem>().ToList()) if (!File.Exists(((FileEntry)it.Tag).Path)) lv.Items.Remove(it);
                }), Ui.Label(L.T("לחיצה כפולה פותחת את מיקום הקובץ"), Theme.Small, Theme.Muted));
                bottom.Dock = DockStyle.Bottom;
                f.Controls.Add(lv); f.Controls.Add(bottom);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// There is no folder picker. It scans the default source folders that exist, plus
        /// Downloads, and flags files through Suspicious.Check.
        /// </summary>
        private void SuspiciousFiles()
        {
            var roots = AppPaths.DefaultSources().Where(Directory.Exists).ToList();
            // The Contains check keeps Downloads from being scanned twice when it is already one
            // of the default sources.
            if (!roots.Contains(AppPaths.Downloads) && Directory.Exists(AppPaths.Downloads)) roots.Add(AppPaths.Downloads);
            var found = ProgressDialog.Run(this, L.T("מחפש קבצים חשודים..."), false, d =>
            {
                var all = Scanner.Scan(roots, null, d.Control.Cts.Token, p => d.Report(L.T("נמצאו ") + p.Files + L.T(" קבצים"), -1, p.Current));
                var list = new List<KeyValuePair<FileEntry, string>>();
                int n = 0;
                foreach (var x in all)
                {
                    // Checking the token on each file lets a cancel take effect between files
                    // instead of only after the whole loop.
                    d.Control.Cts.Token.ThrowIfCancellationRequested();
                    // Reports on every 500th file, because n is incremented before the modulo. For
                    // example, file 1500 of 3000 reports 0.5.
                    if (++n % 500 == 0) d.Report(L.T("מחפש קבצים חשודים..."), (double)n / Math.Max(1, all.Count), x.Path);
                    // Check returns null for files it does not flag. Otherwise the returned string
                    // becomes the reason column in the list.
                    var why = Suspicious.Check(x);
                    if (why != null) list.Add(new KeyValuePair<FileEntry, string>(x, why));
                }
                return list;
            });
            if (found == null) return;
            if (found.Count == 0) { Ui.Info(this, L.T("לא נמצאו קבצים חשודים בתיקיות שנבדקו.")); return; }
            using (var f = new Form())
            {
                f.Text = L.T("קבצים חשודים") + " · " + found.Count; f.RightToLeft = L.RtlYes; f.Width = Theme.S(1050); f.Height = Theme.S(650);
                f.StartPosition = FormStartPosition.CenterParent; f.Font = Theme.Base;
                var lv = Ui.List(L.T("קובץ"), 260, L.T("סיבה"), 380, L.T("גודל"), 90, L.T("תיקייה"), 300); lv.Dock = DockStyle.Fill; lv.CheckBoxes = true;
                foreach (var x in found)
                {
                    var it = new ListViewItem(new[] { x.Key.Name, x.Value, Fmt.Size(x.Key.Size), x.Key.Folder });
                    it.Tag = x.Key; lv.Items.Add(it);
                }
                lv.DoubleClick += (s, e) => { if (lv.SelectedItems.Count > 0) Ui.ShowInFolder(((FileEntry)lv.SelectedItems[0].Tag).Path); };
                var bottom = Ui.Row(Ui.ViewSwitch(lv, x => ((FileEntry)x.Tag).Path, 2), Ui.CheckAllButton(lv, true), Ui.CheckAllButton(lv, false), Ui.Button(L.T("העבר לסל המיחזור..."), "danger", (s, e) =>
                {
                    var paths = lv.CheckedItems.Cast<ListViewItem>().Select(i => ((FileEntry)i.Tag).Path).ToList();
                    // With nothing checked, the button does nothing and DeleteFlow is not opened.
                    if (paths.Count == 0) return;
                    if (DeleteFlow.Run(f, paths, L.T("העברת קבצים חשודים לסל המיחזור"))) foreach (var it in lv.CheckedItems.Cast<ListViewItem>().ToList()) if (!File.Exists(((FileEntry)it.Tag).Path)) lv.Items.Remove(it);
                }), Ui.Button(L.T("בדיקה באבטחת Windows"), "primary", (s, e) => { try { Process.Start("windowsdefender://threat/"); } catch { } }),
                    Ui.Label(L.T("זו לא תוכנת אנטי-וירוס. הקבצים המסומנים כדאי לבדוק, ולא בטוח שהם מזיקים. לבדיקה מלאה הרץ את אבטחת Windows."), Theme.Small, Theme.Muted));
                bottom.Dock = DockStyle.Bottom;
                f.Controls.Add(lv); f.Controls.Add(bottom);
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Writes the archive next to the chosen folder. For example, C:\Data\Photos\ is trimmed to
        /// C:\Data\Photos and gives C:\Data\Photos.zip. When there is no parent directory, the
        /// folder path itself is used as the location.
        /// </summary>
        private void Zip()
        {
            var dir = Ui.BrowseFolder(this, L.T("איזו תיקייה לדחוס?"), null);
            if (dir == null) return;
            var zip = Path.Combine(Path.GetDirectoryName(dir.TrimEnd('\\')) ?? dir, Path.GetFileName(dir.TrimEnd('\\')) + ".zip");
            var done = ProgressDialog.Run(this, L.T("דוחס..."), false, d => Tools.Zip(dir, zip));
            // done is the archive path, and its size is read from disk after compression to show
            // in the message.
            if (done != null) { Ui.Info(this, L.T("נוצר: ") + done + "\n" + Fmt.Size(new FileInfo(done).Length) + L.T(". התיקייה המקורית לא השתנתה.")); Ui.ShowInFolder(done); }
        }

        /// <summary>
        /// Extracts the chosen archive into the folder that contains it, then opens the path that
        /// Tools.Unzip returns.
        /// </summary>
        private void Unzip()
        {
            var f = Ui.BrowseFile(this, L.T("קובצי ZIP|*.zip"));
            if (f == null) return;
            var r = ProgressDialog.Run(this, L.T("מחלץ..."), false, d => Tools.Unzip(f, Path.GetDirectoryName(f)));
            if (r != null) Ui.OpenPath(r);
        }

        /// <summary>
        /// Requires a password of at least 8 characters, typed twice, before calling Tools.Encrypt.
        /// The success message tells the user the source file remains, so it can be removed only
        /// after decryption has been tested.
        /// </summary>
        private void Encrypt()
        {
            var f = Ui.BrowseFile(this, L.T("כל הקבצים|*.*"));
            if (f == null) return;
            var pass = Ui.Prompt(this, L.T("הצפנה"), L.T("בחר סיסמה (לפחות 8 תווים). בלי הסיסמה אי אפשר לפתוח את הקובץ, ואין דרך לשחזר אותה!"), true);
            if (pass == null) return;
            if (pass.Length < 8) { Ui.Warn(this, L.T("הסיסמה קצרה מדי.")); return; }
            var again = Ui.Prompt(this, L.T("הצפנה"), L.T("הקלד את הסיסמה שוב:"), true);
            // Cancelling the second prompt gives null, which differs from pass, so it shows the
            // mismatch warning and stops.
            if (again != pass) { Ui.Warn(this, L.T("הסיסמאות לא זהות.")); return; }
            var r = ProgressDialog.Run(this, L.T("מצפין..."), false, d => Tools.Encrypt(f, pass));
            if (r != null) { Ui.Info(this, L.T("נוצר קובץ מוצפן:\n") + r + L.T("\n\nהקובץ המקורי לא נמחק. אם צריך, מחק אותו אחרי שבדקת שהפענוח עובד.")); Ui.ShowInFolder(r); }
        }

        /// <summary>
        /// Asks for the password once and applies no length rule, so a wrong password is left to
        /// Tools.Decrypt to handle. On success it reveals the output file.
        /// </summary>
        private void Decrypt()
        {
            var f = Ui.BrowseFile(this, L.T("קבצים מוצפנים|*.hsenc|כל הקבצים|*.*"));
            if (f == null) return;
            var pass = Ui.Prompt(this, L.T("פענוח"), L.T("סיסמה:"), true);
            if (pass == null) return;
            var r = ProgressDialog.Run(this, L.T("מפענח..."), false, d => Tools.Decrypt(f, pass));
            if (r != null) Ui.ShowInFolder(r);
        }

        /// <summary>
        /// Does not scan by itself. It needs AppState.EnsureScanned to succeed, then builds the
        /// HTML report from the cached AppState.Files and AppState.ExactDups and opens the returned
        /// path.
        /// </summary>
        private void Report()
        {
            if (!AppState.EnsureScanned(this)) return;
            var p = ProgressDialog.Run(this, L.T("מכין דוח..."), false, d => Tools.HtmlReport(AppState.Files, AppState.ExactDups));
            if (p != null) Ui.OpenPath(p);
        }

    }
}
