/*
 * Lets the user choose source folders, file kinds, a sorting method, a target folder and copy or
 * move, then turns the scanned files into a plan, previews it, checks it and runs it. BuildPlan
 * scans through AppState, reads photo dates with ImageAnalyzer, asks DestFor for each destination
 * and fills plan, planRoot and planEntries together. PreCheck hands that plan to
 * CopyEngine.PreCheck and enables the run button only when the report says it can run. Run records
 * the plan in a Journal, executes it, and offers to delete sources that were copied. The steps
 * must go in that order, and each new plan disables the run button until it is checked again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    public class OrganizePage : Page
    {
        /// <summary>
        /// Only the checked folders are used as sources and written to settings.
        /// </summary>
        ListView roots;
        ComboBox method;
        TextBox target;
        RadioButton copyMode, moveMode;
        Label planSummary, checkSummary;
        /// <summary>
        /// Filled once in the constructor; BuildPlan keeps only the kinds whose box is checked.
        /// </summary>
        readonly Dictionary<FileKind, CheckBox> kinds = new Dictionary<FileKind, CheckBox>();
        ListView preview;
        /// <summary>
        /// Null until the first BuildPlan and replaced by each later one; every item's Action is
        /// fixed when the plan is built.
        /// </summary>
        List<JournalItem> plan;
        // The target folder the plan was built for; the check and the run use it even if the box
        // was edited since.
        string planRoot;
        /// <summary>
        /// Keyed by source path, ignoring case, so the preview can find the name, folder and date
        /// behind each plan item.
        /// </summary>
        Dictionary<string, FileEntry> planEntries;
        /// <summary>
        /// Enabled only by a PreCheck whose report can run; BuildPlan and a finished Run disable it
        /// again.
        /// </summary>
        Button runBtn;

        /// <summary>
        /// DestFor indexes this by Month - 1, so March (3) reads entry 2.
        /// </summary>
        static readonly string[] Months = { L.T("ינואר"), L.T("פברואר"), L.T("מרץ"), L.T("אפריל"), L.T("מאי"), L.T("יוני"), L.T("יולי"), L.T("אוגוסט"), L.T("ספטמבר"), L.T("אוקטובר"), L.T("נובמבר"), L.T("דצמבר") };

        public OrganizePage()
        {
            Add(Ui.PageHeader(Glyph.Folder, L.T("סידור חכם של קבצים ותיקיות"), L.T("סריקה ללא שינוי ← הצעה לסידור ← תצוגה מקדימה לפני/אחרי ← בדיקה ← אישור וביצוע עם אימות כל קובץ.")));

            var sel = Ui.Card(L.T("1. אילו תיקיות לסדר"), L.T("רק התיקיות שתבחר כאן ייסרקו. הסריקה רק קוראת ולא משנה כלום."));
            roots = Ui.FolderList(130, true);
            roots.Width = Theme.S(1000);
            Ui.Add(sel.Body, roots, true);
            Ui.Add(sel.Body, Ui.Row(Ui.ViewSwitch(roots, Ui.FolderOf, 1), Ui.CheckAllButton(roots, true), Ui.CheckAllButton(roots, false),
                Ui.Button(L.T("הוסף תיקייה..."), "secondary", (s, e) => { var f = Ui.BrowseFolder(this, L.T("בחר תיקייה לסידור"), null); if (f != null) { AddRoot(f, true); SaveRoots(); } }),
                Ui.Button(L.T("הסר את המסומנת"), "secondary", (s, e) => { foreach (ListViewItem it in roots.SelectedItems) roots.Items.Remove(it); SaveRoots(); }),
                Ui.Button(L.T("שחזר ברירת מחדל"), "link", (s, e) => { roots.Items.Clear(); foreach (var d in AppPaths.DefaultSources()) AddRoot(d, true); SaveRoots(); })), true);
            // Every saved source is added checked, and ItemChecked is hooked only afterwards, so
            // loading does not save back. Because SaveRoots writes only checked folders, a folder
            // left unchecked is gone after the next start.
            foreach (var r in AppSettings.Current.Sources) AddRoot(r, true);
            roots.ItemChecked += (s, e) => SaveRoots();
            Add(sel);

            var what = Ui.Card(L.T("2. מה לסדר ואיך"));
            var kindRow = Ui.Row(Ui.Label(L.T("סוגי קבצים:"), Theme.Bold));
            foreach (var k in new[] { FileKind.Image, FileKind.Video, FileKind.Document, FileKind.Audio, FileKind.Archive, FileKind.Installer, FileKind.Other })
            {
                // Images and videos start checked; the other kinds start unchecked.
                var c = Ui.Check(FileTypes.KindName(k), k == FileKind.Image || k == FileKind.Video);
                kinds[k] = c;
                c.RightToLeft = L.RtlYes;
                kindRow.Controls.Add(c);
            }
            Ui.Add(what.Body, kindRow, true);
            // The order of these entries is the index DestFor switches on, so reordering them
            // changes the folder layout.
            method = Ui.Combo(new[]
            {
                L.T("לפי סוג ואז שנה  (תמונות\\2024)"),
                L.T("לפי תאריך: שנה ואז חודש  (2024\\03 - מרץ)"),
                L.T("לפי מקור ואז שנה  (וואטסאפ\\2024, מצלמה\\2023)"),
                L.T("לפי סוג קובץ  (JPG, PDF, MP4)"),
                L.T("לפי נושא: שם התיקייה שבה הקובץ נמצא עכשיו"),
            });
            method.Width = Theme.S(420);
            Ui.Add(what.Body, Ui.Row(Ui.Label(L.T("שיטת סידור:"), Theme.Bold), method), true);
            Ui.Add(what.Body, Ui.Wrap(L.T("תאריך התמונה נלקח מתאריך הצילום השמור בה (EXIF) כשהוא קיים. אחרת מהתאריך שבשם הקובץ, ואם גם הוא חסר, מהתאריך המוקדם מבין יצירה ושינוי. בתצוגה המקדימה כתוב לכל קובץ מאיפה נלקח התאריך."), 900, Theme.Small, Theme.Muted), true);

            target = Ui.TextBox(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), L.T("GigaSpare - מסודר")), 520, true);
            Ui.Add(what.Body, Ui.Row(Ui.Label(L.T("תיקיית יעד:"), Theme.Bold), Ui.FolderBox(target),
                Ui.Button(L.T("בחר..."), "secondary", (s, e) => { var f = Ui.BrowseFolder(this, L.T("לאן לסדר את הקבצים?"), target.Text); if (f != null) target.Text = f; })), true);

            copyMode = Ui.Radio(L.T("העתקה: המקור נשאר במקומו. אחרי הבדיקה תוכל למחוק את המקורות כפעולה נפרדת"), true);
            moveMode = Ui.Radio(L.T("העברה: באותו כונן הקבצים מועברים, ואפשר לבטל את זה בכל רגע. לכונן אחר הם מועתקים, והמקור נשאר עד שתמחק אותו"), false);
            Ui.Add(what.Body, copyMode, true);
            Ui.Add(what.Body, moveMode, true);
            Add(what);

            var pre = Ui.Card(L.T("3. תצוגה מקדימה: לפני ואחרי"));
            Ui.Add(pre.Body, Ui.Row(Ui.Button(L.T("סרוק והצג תצוגה מקדימה"), "primary", (s, e) => BuildPlan())), true);
            planSummary = Ui.Wrap("", 900, Theme.Base, Theme.Text);
            Ui.Add(pre.Body, planSummary, true);
            preview = Ui.List(L.T("קובץ"), 200, L.T("מיקום נוכחי"), 300, L.T("מיקום חדש"), 300, L.T("תאריך"), 95, L.T("מאיפה התאריך"), 260);
            preview.Height = Theme.S(300);
            preview.DoubleClick += (s, e) => { if (preview.SelectedItems.Count > 0) Ui.ShowInFolder(((JournalItem)preview.SelectedItems[0].Tag).Source); };
            Ui.Add(pre.Body, preview, true);
            Add(pre);

            var run = Ui.Card(L.T("4. בדיקה וביצוע"));
            checkSummary = Ui.Wrap(L.T("קודם צריך להציג תצוגה מקדימה."), 900, Theme.Base, Theme.Muted);
            Ui.Add(run.Body, checkSummary, true);
            runBtn = Ui.Button(L.T("בצע סידור"), "success", (s, e) => Run());
            runBtn.Enabled = false;
            Ui.Add(run.Body, Ui.Row(
                Ui.Button(L.T("בדיקה לפני ביצוע"), "primary", (s, e) => PreCheck()),
                runBtn,
                Ui.Button(L.T("בטל סידור קודם..."), "link", (s, e) => JournalDialog.Show(this))), true);
            Add(run);
        }

        void AddRoot(string p, bool check) { Ui.AddFolder(roots, p, check); }
        List<string> CheckedRoots()
        {
            var r = new List<string>();
            foreach (ListViewItem it in roots.CheckedItems) r.Add(Ui.FolderOf(it));
            return r;
        }
        void SaveRoots()
        {
            var s = AppSettings.Current;
            s.Sources = CheckedRoots();
            s.Save();
        }

        /// <summary>
        /// The file keeps its own name, so two sources with the same name can get the same Dest.
        /// For example, with method 1 a photo dated March 2024 goes to root\2024\03 - plus the
        /// month name, then the file name.
        /// </summary>
        string DestFor(FileEntry f, string root)
        {
            var d = f.BestDate;
            string sub;
            switch (method.SelectedIndex)
            {
                case 1: sub = Path.Combine(d.Year.ToString(), d.Month.ToString("00") + " - " + Months[d.Month - 1]); break;
                case 2: sub = Path.Combine(f.Origin, d.Year.ToString()); break;
                // Both ".jpeg" and ".jpg" end up as "JPG": the dot is dropped, the text is
                // upper-cased, then JPEG is renamed.
                case 3: sub = string.IsNullOrEmpty(f.Ext) ? L.T("ללא סיומת") : f.Ext.TrimStart('.').ToUpperInvariant().Replace("JPEG", "JPG"); break;
                case 4:
                    // For a file directly in a drive root such as "C:\" the folder name is empty,
                    // so the fallback folder is used.
                    sub = Path.GetFileName(f.Folder);
                    if (string.IsNullOrEmpty(sub)) sub = L.T("שונות");
                    break;
                // Index 0, and -1 when nothing is selected, sort by kind and then year.
                default: sub = Path.Combine(FileTypes.KindName(f.Kind), d.Year.ToString()); break;
            }
            return Path.Combine(root, sub, f.Name);
        }

        void BuildPlan()
        {
            SaveRoots();
            var root = target.Text.Trim();
            // A two-character entry like "C:" is refused, while "C:\" passes.
            if (root.Length < 3) { Ui.Warn(this, L.T("בחר תיקיית יעד.")); return; }
            var wanted = new HashSet<FileKind>(kinds.Where(k => k.Value.Checked).Select(k => k.Key));
            if (wanted.Count == 0) { Ui.Warn(this, L.T("בחר לפחות סוג קבצים אחד.")); return; }
            // Stops here whenever AppState.Scan returns false.
            if (!AppState.Scan(this)) return;

            // Files already inside the target are left out. The backslash is added so that
            // "D:\Sorted2\a.jpg" is not taken as inside "D:\Sorted".
            var files = AppState.Files.Where(f => wanted.Contains(f.Kind)
                && !f.Path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
            // Cloud-only files are only counted for the summary and are never part of the plan.
            int cloudSkipped = files.Count(f => f.CloudOnly);
            var chosen = files.Where(f => !f.CloudOnly).ToList();
            // Dates are read before DestFor runs, since destinations depend on BestDate. Math.Max
            // keeps the progress fraction defined when there are no files.
            ProgressDialog.Run<bool>(this, L.T("קורא תאריכי צילום מהתמונות..."), false, d =>
            {
                ImageAnalyzer.AnalyzeAll(chosen, false, d.Control.Cts.Token,
                    (done, total) => d.Report(L.T("קורא תאריכי צילום: ") + done + " / " + total, (double)done / Math.Max(1, total)));
                return true;
            });

            // The mode is read once and written into every item, so later changes to the radio
            // buttons do not affect this plan.
            bool move = moveMode.Checked;
            // The target is stored with the plan, so PreCheck and Run use the folder the plan was
            // built for.
            plan = new List<JournalItem>(); planRoot = root;
            planEntries = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in chosen)
            {
                var dest = DestFor(f, root);
                // A file whose destination is its current path is already in place and gets no
                // item.
                if (string.Equals(dest, f.Path, StringComparison.OrdinalIgnoreCase)) continue;
                plan.Add(new JournalItem { Source = f.Path, Dest = dest, Size = f.Size, Action = move ? "move" : "copy" });
                planEntries[f.Path] = f;
            }
            preview.BeginUpdate();
            preview.Items.Clear();
            // At most 3,000 rows are shown; the summary says so when the plan is larger.
            foreach (var p in plan.Take(3000))
            {
                var f = planEntries[p.Source];
                var li = new ListViewItem(f.Name);
                li.SubItems.Add(f.Folder);
                li.SubItems.Add(Path.GetDirectoryName(p.Dest));
                li.SubItems.Add(Fmt.Date(f.BestDate));
                li.SubItems.Add(f.DateSource);
                li.Tag = p;
                preview.Items.Add(li);
            }
            preview.EndUpdate();
            // Counts and sizes come from every chosen file, including those skipped because they
            // were already in place.
            var kindsLine = chosen.GroupBy(f => f.Kind).Select(g => FileTypes.KindName(g.Key) + ": " + g.Count() + " (" + Fmt.Size(g.Sum(x => x.Size)) + ")");
            int dated = chosen.Count(f => f.HasExifDate);
            planSummary.Text = L.T("מוצעים לסידור ") + plan.Count.ToString("N0") + L.T(" קבצים, ") + Fmt.Size(plan.Sum(p => p.Size))
                + ".  " + string.Join("  ·  ", kindsLine)
                + L.T("\nלתמונות עם תאריך צילום מתוך EXIF: ") + dated + "."
                + (cloudSkipped > 0 ? L.T("\nדולגו ") + cloudSkipped + L.T(" קבצים שנמצאים רק בענן (כדי לא להוריד אותם).") : "")
                + (plan.Count > 3000 ? L.T("\nבתצוגה מופיעים 3,000 הקבצים הראשונים.") : "")
                + L.T("\nבתיקיות חדשות: ") + plan.Select(p => Path.GetDirectoryName(p.Dest)).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                + L.T(". לחיצה כפולה על שורה פותחת את מיקום הקובץ.");
            // A new plan invalidates any earlier check, so the run button waits for PreCheck
            // again.
            checkSummary.Text = L.T("עכשיו לחץ על 'בדיקה לפני ביצוע'."); checkSummary.ForeColor = Theme.Muted;
            runBtn.Enabled = false;
        }

        void PreCheck()
        {
            if (plan == null || plan.Count == 0) { Ui.Info(this, L.T("קודם צריך להציג תצוגה מקדימה.")); return; }
            // Uses the target stored with the plan, not the current text box.
            var root = planRoot;
            var report = ProgressDialog.Run(this, L.T("בודק לפני ביצוע: מקום פנוי, התנגשויות, קבצים נעולים, הרשאות..."), false,
                d => CopyEngine.PreCheck(plan, root, d.Control.Cts.Token));
            // With no report, the summary and the run button are left as they were.
            if (report == null) return;
            checkSummary.Text = report.Summary() + (report.CanRun ? L.T("\n✓ אפשר לבצע.") : L.T("\n✗ אי אפשר לבצע עד שהבעיות יתוקנו."));
            checkSummary.ForeColor = report.CanRun ? Theme.Text : Theme.Danger;
            runBtn.Enabled = report.CanRun;
        }

        void Run()
        {
            if (plan == null || plan.Count == 0) return;
            // The plan's items decide copy or move, whatever the radio buttons show now.
            bool move = plan[0].Action == "move";
            if (!Ui.Ask(this, (move ? L.T("להעביר ") : L.T("להעתיק ")) + plan.Count.ToString("N0") + L.T(" קבצים אל\n") + planRoot +
                L.T("?\n\nכל קובץ ייבדק אחרי ההעתקה. אפשר להשהות ולעצור בכל שלב."))) return;

            // The journal is created before execution, and its items are read afterwards to see
            // each file's status.
            var j = Journal.Create("organize", L.T("סידור אל ") + planRoot, plan);
            var report = ProgressDialog.Run(this, L.T("מסדר קבצים..."), true,
                d => CopyEngine.Execute(j, d.Control, p => d.ReportOp(move ? L.T("מסדר") : L.T("מעתיק"), p)));
            // Without a report the page returns before opening the target or clearing the file
            // cache.
            if (report == null) return;
            runBtn.Enabled = false;
            // Only items that finished and still have both source and destination count. A moved
            // file has no source left, so only copies end up here.
            var verified = j.Items.Where(i => i.Status == JournalStatus.Done && File.Exists(i.Source) && File.Exists(i.Dest)).Select(i => i.Source).ToList();
            var msg = report.Summary(L.T("הועתקו"));
            if (verified.Count > 0)
                msg += "\n" + verified.Count + L.T(" קבצים הועתקו ונבדקו, והמקורות שלהם עדיין במקום.\nלמחוק את המקורות עכשיו? (פעולה נפרדת עם בדיקה ואישור, לסל המיחזור)");
            if (report.Errors.Count > 0)
                msg += L.T("\n\nשגיאות ראשונות:\n") + string.Join("\n", report.Errors.Take(5));
            // The delete question appears only when there are verified copies; otherwise the
            // summary is shown as plain information. Declining shows nothing further.
            if (verified.Count > 0 && Ui.Ask(this, msg))
            {
                // The files are dropped from AppState only when DeleteFlow returns true.
                if (DeleteFlow.Run(this, verified, L.T("מחיקת המקורות אחרי סידור"))) AppState.Forget(verified);
            }
            else if (verified.Count == 0) Ui.Info(this, msg);
            Ui.OpenPath(planRoot);
            // Clearing the cached file list makes later pages scan again instead of using the
            // paths from before the run.
            AppState.Files = null;
            AppState.RaiseChanged();
        }
    }
}
