/*
 * Builds a three-tab page: back up chosen folders, restore them from a backup location, and launch
 * Windows system-image tools, with only the active tab's panel visible. The backup tab takes its
 * starting sources, destination, version option and schedule from AppSettings.Current. SaveOptions
 * writes them back, and RunBackup calls it before handing the checked, existing folders to
 * BackupEngine.Run inside a progress dialog. Destination tiles are rebuilt on every activation,
 * and typing a path updates the tile highlight at once and the warning after a pause. Restore
 * needs two steps in order: LoadBackup resolves a folder holding sources.tsv and stores it in
 * loadedBackupRoot, and only then does DoRestore accept the checked labels.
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
    /// Each time the page is shown, OnActivated rebuilds the destination tiles and the status text,
    /// so a newly attached disk or a finished scheduled backup shows up.
    /// </summary>
    public class BackupPage : Page
    {
        /// <summary>
        /// Exactly one of these is visible at a time, chosen by ShowTab with indices 0, 1 and 2 in
        /// this order.
        /// </summary>
        private readonly TableLayoutPanel backupPanel, restorePanel, imagePanel;
        /// <summary>
        /// Only checked rows in sources feed a backup, but every row, checked or not, is saved as a
        /// source.
        /// </summary>
        private ListView sources, labels; // labels: backup side, original side
        private FlowLayoutPanel destList;
        private TextBox customDest, restoreFrom, restoreTo;
        private CheckBox keepVersions;
        private ComboBox schedule;
        private TextBox scheduleTime;
        private Label status, destWarn;
        private RadioButton toOriginal, toOther;
        /// <summary>
        /// Filled in creation order, so a button's position in the list equals the tab index that
        /// ShowTab receives.
        /// </summary>
        private readonly List<Button> tabs = new List<Button>();
        /// <summary>
        /// Null until LoadBackup succeeds, and DoRestore refuses to run while it is null. Editing
        /// restoreFrom later does not change it, so a restore always uses the backup that was last
        /// loaded.
        /// </summary>
        private string loadedBackupRoot;

        public BackupPage()
        {
            Add(Ui.PageHeader(Glyph.Backup, L.T("גיבוי ושחזור"), L.T("גיבוי מלא עם שמירת גרסאות קודמות, בדיקה של כל קובץ, שחזור ובדיקת שחזור תקופתית.")));

            var tabsPanel = Ui.Row();
            foreach (string t in new[] { L.T("גיבוי קבצים ותיקיות"), L.T("שחזור מגיבוי"), L.T("תמונת מערכת מלאה") })
            {
                // Read before the Add, so the three buttons get 0, 1 and 2, each captured by its
                // own lambda.
                int idx = tabs.Count;
                var b = Ui.Button(t, "secondary", (s, e) => ShowTab(idx));
                tabs.Add(b);
                b.RightToLeft = L.RtlYes;
                tabsPanel.Controls.Add(b);
            }
            Add(tabsPanel);

            backupPanel = Ui.Stack(); restorePanel = Ui.Stack(); imagePanel = Ui.Stack();
            // These must run before the panels are added and before ShowTab, because they create
            // every control the handlers use. Destination tiles are not built here; OnActivated
            // fills them.
            BuildBackup(); BuildRestore(); BuildImage();
            Add(backupPanel); Add(restorePanel); Add(imagePanel);
            ShowTab(0);
        }

        /// <summary>
        /// An index outside 0 to 2 hides all three panels and leaves no tab highlighted.
        /// </summary>
        private void ShowTab(int i)
        {
            backupPanel.Visible = (i == 0);
            restorePanel.Visible = (i == 1);
            imagePanel.Visible = (i == 2);
            for (int k = 0; k < tabs.Count; k++)
            {
                tabs[k].BackColor = (k == i) ? Theme.Primary : Theme.Card;
                tabs[k].ForeColor = (k == i) ? Color.White : Theme.Text;
            }
        }

        /// <summary>
        /// Refreshing destinations also reruns CheckDest, so the warning reflects drives as they
        /// are now.
        /// </summary>
        public override void OnActivated() { RefreshDestinations(); RefreshStatus(); }

        private void BuildBackup()
        {
            var settings = AppSettings.Current;

            var sb = Ui.Card(L.T("מה לגבות"),
                L.T("קבצים שנמחקים מהמחשב לא נמחקים מהגיבוי. קבצים שהשתנו נשמרים כגרסה חדשה, והגרסה הקודמת נשמרת בהיסטוריה."));
            sources = Ui.FolderList(130);
            sources.Width = Theme.S(1000);
            // Rows come from the saved list in stored order; their checked state is not part of
            // what SaveOptions stores.
            foreach (string p in settings.BackupSources) Ui.AddFolder(sources, p, true);
            Ui.Add(sb.Body, sources, true);
            // The remove button acts on selected rows, not checked ones. A cancelled folder dialog
            // returns null and adds nothing.
            Ui.Add(sb.Body, Ui.Row(
                Ui.ViewSwitch(sources, Ui.FolderOf, 1),
                Ui.CheckAllButton(sources, true), Ui.CheckAllButton(sources, false),
                Ui.Button(L.T("הוסף תיקייה..."), "secondary", (s, e) => { string f = Ui.BrowseFolder(this, L.T("בחר תיקייה לגיבוי")); if (f != null) Ui.AddFolder(sources, f, true); }),
                Ui.Button(L.T("הסר את המסומנת"), "secondary", (s, e) => { foreach (ListViewItem it in sources.SelectedItems) sources.Items.Remove(it); })), true);
            Ui.Add(backupPanel, sb, true);

            var db = Ui.Card(L.T("לאן לגבות"), L.T("דיסק חיצוני, כונן רשת (NAS) או תיקייה של שירות ענן. לגיבוי אמיתי בחר כונן אחר מזה של המחשב."));
            // A maximum height of 0 leaves the height unlimited, so tiles wrap into new rows once
            // the width limit is reached.
            destList = new FlowLayoutPanel { FlowDirection = L.Flow, AutoSize = true, WrapContents = true, MaximumSize = new Size(Theme.S(1000), 0), BackColor = Color.Transparent, RightToLeft = L.RtlYes };
            Ui.Add(db.Body, destList, true);
            customDest = Ui.TextBox(settings.BackupDest, 460);
            // The refresh button calls Drives.Ready and Cloud.Detect with true before rebuilding
            // the tiles, so the rebuild works from their results.
            Ui.Add(db.Body, Ui.Row(Ui.Label(L.T("יעד שנבחר:"), Theme.Bold), Ui.FolderBox(customDest),
                Ui.Button(L.T("בחר תיקייה או כונן רשת..."), "secondary", (s, e) => { string f = Ui.BrowseFolder(this, L.T("בחר יעד לגיבוי (אפשר גם תיקייה ברשת)"), customDest.Text); if (f != null) customDest.Text = f; }),
                Ui.Button(L.T("רענן כוננים"), "link", (s, e) => { Drives.Ready(true); Cloud.Detect(true); RefreshDestinations(); })), true);
            destWarn = Ui.Wrap("", 900, Theme.Base, Theme.Warning);
            Ui.Add(db.Body, destWarn, true);
            // Debounce for typed paths: each keystroke restarts the 600 ms timer, and the Tick
            // stops it, so CheckDest runs once, 600 ms after typing stops. CheckDest can wait up
            // to 2000 ms on a drive, while MarkDest only compares strings and can run on every
            // keystroke.
            var destTimer = new Timer { Interval = 600 };
            destTimer.Tick += (s, e) => { destTimer.Stop(); CheckDest(); };
            customDest.TextChanged += (s, e) => { destTimer.Stop(); destTimer.Start(); MarkDest(); };
            Ui.Add(backupPanel, db, true);

            var ob = Ui.Card(L.T("אפשרויות ותזמון"));
            keepVersions = Ui.Check(L.T("לשמור גרסאות קודמות של קבצים שהשתנו (מומלץ)"), settings.BackupKeepVersions);
            Ui.Add(ob.Body, keepVersions, true);
            schedule = Ui.Combo(L.T("ללא גיבוי אוטומטי"), L.T("גיבוי אוטומטי כל יום"), L.T("גיבוי אוטומטי כל שבוע (יום ראשון)"));
            schedule.Width = Theme.S(300);
            // Any stored value other than daily or weekly, including off, maps to the first entry.
            schedule.SelectedIndex = settings.BackupSchedule == "daily" ? 1 : settings.BackupSchedule == "weekly" ? 2 : 0;
            // Free text here; it is normalised to HH:mm only when options are saved.
            scheduleTime = Ui.TextBox(settings.BackupTime, 70);
            Ui.Add(ob.Body, Ui.Row(schedule, Ui.Label(L.T("בשעה")), scheduleTime), true);
            Ui.Add(ob.Body, Ui.Wrap(L.T("הגיבוי האוטומטי רץ ברקע רק כשהיעד מחובר. בסוף תקבל התראה עם התוצאה."), 900, Theme.Small, Theme.Muted), true);
            Ui.Add(backupPanel, ob, true);

            var rb = Ui.Card(L.T("מצב והפעלה"));
            status = Ui.Wrap("");
            Ui.Add(rb.Body, status, true);
            // The folder button opens BackupEngine.Root of the typed destination, not the typed
            // path itself, and shows a message if that root is not found within the 2000 ms check.
            Ui.Add(rb.Body, Ui.Row(
                Ui.Button(L.T("התחל גיבוי מלא"), "success", (s, e) => RunBackup()),
                Ui.Button(L.T("בדיקה לפני גיבוי"), "primary", (s, e) => PreCheck()),
                Ui.Button(L.T("פתח את תיקיית הגיבוי"), "secondary", (s, e) => { string root = BackupEngine.Root(customDest.Text); if (Drives.ExistsQuick(root, 2000)) Ui.OpenPath(root); else Ui.Info(this, L.T("עדיין אין גיבוי ביעד הזה.")); }),
                Ui.Button(L.T("דוח אחרון"), "link", (s, e) => OpenLastReport())), true);
            Ui.Add(backupPanel, rb, true);
        }

        /// <summary>
        /// Rebuilds all tiles from scratch: ready drives except the system drive, then installed
        /// cloud folders, then a hint if neither produced a tile.
        /// </summary>
        private void RefreshDestinations()
        {
            destList.Controls.Clear();
            string sys = PageHelpers.SystemRoot;
            foreach (var d in PageHelpers.ReadyDrives())
            {
                // Comparison is by drive name, ignoring case, so the system drive never appears as
                // a tile.
                if (string.Equals(d.Name, sys, StringComparison.OrdinalIgnoreCase)) continue;
                string vol = ""; try { vol = d.VolumeLabel; } catch { }
                string path = d.RootDirectory.FullName;
                // Tile text is the shell's display name on one line and the free space on the
                // next. TrimStart removes leading spaces and middle dots from the translated text.
                AddDest(Glyph.Drive, Native.ShellName(path) + "\n" + L.T(" · פנוי ").TrimStart(' ', '·') + Fmt.Size(d.AvailableFreeSpace), path);
            }
            // A cloud tile's target is a subfolder inside the cloud folder, while its icon is
            // taken from the cloud folder itself.
            foreach (var c in Cloud.Detect().Where(x => x.Installed))
                AddDest(Glyph.Cloud, c.Name, Path.Combine(c.Folder, L.T("GigaSpare - גיבוי")), c.Folder);
            // The hint is not a Button, so MarkDest skips it.
            if (destList.Controls.Count == 0)
                destList.Controls.Add(Ui.Wrap(L.T("לא נמצאו דיסקים חיצוניים או תיקיות ענן. חבר דיסק ולחץ 'רענן כוננים', או בחר תיקייה ברשת."), 800, Theme.Base, Theme.Muted));
            CheckDest();
        }

        private void AddDest(string glyph, string text, string path, string iconPath = null)
        {
            // The tile's Name holds its path so that MarkDest can match it against the text box.
            // Setting the text also raises TextChanged, which restarts the warning timer.
            var b = Ui.IconTile(iconPath ?? path, text, (s, e) => { customDest.Text = path; MarkDest(); });
            b.Name = path;
            destList.Controls.Add(b);
            // Called after each tile is added, so a tile matching the current text is highlighted
            // as soon as it appears.
            MarkDest();
        }
        private void MarkDest()
        {
            foreach (Control c in destList.Controls)
            {
                if (!(c is Button b)) continue;
                // Exact match after trimming, ignoring case. A drive tile named E:\ is not
                // highlighted if the box holds E: without the backslash.
                bool sel = string.Equals(b.Name, customDest.Text.Trim(), StringComparison.OrdinalIgnoreCase);
                b.FlatAppearance.BorderColor = sel ? Theme.Primary : Theme.Border;
                b.FlatAppearance.BorderSize = sel ? 2 : 1;
                b.BackColor = sel ? Theme.SidebarActive : Theme.Card;
            }
        }
        /// <summary>
        /// Checks run in a fixed order: empty, then on the system drive, then reachable. Only the
        /// first failing check sets the warning, and a path that passes all three clears it.
        /// </summary>
        private void CheckDest()
        {
            string d = customDest.Text.Trim();
            if (d.Length == 0) { destWarn.Text = L.T("לא נבחר יעד."); return; }
            // A path on the system drive is still allowed if it lies inside an installed cloud
            // folder. Such a path then goes on to the reachability check instead of getting the
            // system-drive warning.
            if (d.StartsWith(PageHelpers.SystemRoot, StringComparison.OrdinalIgnoreCase) &&
                !Cloud.Detect().Any(c => c.Installed && d.StartsWith(c.Folder, StringComparison.OrdinalIgnoreCase)))
                destWarn.Text = L.T("⚠ היעד נמצא על הכונן של המחשב עצמו. אם הכונן יתקלקל, גם הגיבוי ילך. עדיף דיסק חיצוני, NAS או ענן.");
            else if (!Drives.ExistsQuick(Path.GetPathRoot(d) ?? d, 2000))
                destWarn.Text = L.T("⚠ היעד לא מחובר כרגע.");
            else destWarn.Text = "";
        }

        /// <summary>
        /// Returns checked rows whose Ui.FolderOf value is an existing directory; folders that have
        /// gone missing are dropped without notice.
        /// </summary>
        private List<string> CheckedSources()
        {
            var list = new List<string>();
            foreach (ListViewItem it in sources.CheckedItems)
                if (Directory.Exists(Ui.FolderOf(it))) list.Add(Ui.FolderOf(it));
            return list;
        }

        private void SaveOptions()
        {
            var st = AppSettings.Current;
            // Every row is saved, checked or not.
            st.BackupSources = sources.Items.Cast<ListViewItem>().Select(i => Ui.FolderOf(i)).ToList();
            st.BackupDest = customDest.Text.Trim();
            st.BackupKeepVersions = keepVersions.Checked;
            string sched = schedule.SelectedIndex == 1 ? "daily" : schedule.SelectedIndex == 2 ? "weekly" : "off";
            // Normalised before comparing, so typing 9:30 over a stored 09:30 does not count as a
            // change.
            string time = NormalizeTime(scheduleTime.Text);
            // The scheduler is only touched when the mode, or the time of a scheduled backup,
            // changes. If it fails, the stored mode and time stay unchanged, so the next save
            // tries again.
            if (sched != st.BackupSchedule || (sched != "off" && time != st.BackupTime))
            {
                // A null result means success, and only then are the new mode and time stored.
                string err = Scheduler.Set("Backup", sched, "/backup", time);
                if (err != null) Ui.Warn(this, L.T("לא הצלחתי להגדיר גיבוי אוטומטי:\n") + err);
                else { st.BackupSchedule = sched; st.BackupTime = time; }
            }
            // Runs even when the scheduler failed, so sources, destination and the versions option
            // are still kept.
            st.Save();
        }
        /// <summary>
        /// Parsed with DateTime.TryParse under the current culture; 9:30 gives 09:30, and empty or
        /// unparseable text gives 21:00.
        /// </summary>
        private static string NormalizeTime(string t) { if (DateTime.TryParse(t, out DateTime d)) return d.ToString("HH:mm"); return "21:00"; }

        /// <summary>
        /// DateTime.MinValue in LastBackup means no backup has run yet, so no date or result line
        /// is shown.
        /// </summary>
        private void RefreshStatus()
        {
            var st = AppSettings.Current;
            status.Text = (st.LastBackup == DateTime.MinValue
                    ? L.T("עדיין לא בוצע גיבוי.")
                    : L.T("גיבוי אחרון: ") + Fmt.DateTime(st.LastBackup) + "\n" + st.LastBackupResult)
                + L.T("\nקבצים שגובו ונבדקו (SHA-256): ") + Catalog.Count.ToString("N0")
                + L.T("\nקובץ מסומן כ'מגובה' רק אחרי שהעותק שלו נבדק בפועל.");
        }

        /// <summary>
        /// Shorter than two characters counts as no destination. CreateDirectory builds the whole
        /// path and also succeeds when it already exists, so even a pre-check creates the
        /// destination folder.
        /// </summary>
        private bool ValidDest(out string dest)
        {
            dest = customDest.Text.Trim();
            if (dest.Length < 2) { Ui.Warn(this, L.T("בחר יעד לגיבוי.")); return false; }
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex) { Ui.Error(this, L.T("אי אפשר לכתוב ליעד:\n") + ex.Message); return false; }
            return true;
        }

        /// <summary>
        /// Scans every checked source and reports file count, total size, files already backed up,
        /// free space and very long paths.
        /// </summary>
        private void PreCheck()
        {
            if (!ValidDest(out string dest)) return;
            var src = CheckedSources();
            var all = ProgressDialog.Run<List<FileEntry>>(this, L.T("סופר קבצים (קריאה בלבד)..."), false, d =>
                Scanner.Scan(src, null, d.Control.Cts.Token, p => d.Report(L.T("נמצאו ") + p.Files + L.T(" קבצים · ") + Fmt.Size(p.Bytes), -1, p.Current)));
            // A null result from the progress dialog ends the check with no message.
            if (all == null) return;
            long bytes = all.Sum(f => f.Size);
            // The comparison uses the total size of all scanned files, even though files already
            // backed up are not copied again. For example, 50 GB selected with 40 GB free shows
            // the cross mark.
            bool hasFree = Native.FreeSpace(dest, out long free, out _);
            int has = all.Count(Catalog.IsBackedUp);
            int longp = all.Count(f => Native.IsLongPath(f.Path));
            Ui.Info(this,
                L.T("בתיקיות שנבחרו יש ") + all.Count.ToString("N0") + L.T(" קבצים (") + Fmt.Size(bytes) + ").\n"
                + L.T("מתוכם כבר מגובים ונבדקו: ") + has.ToString("N0") + "\n"
                + (hasFree ? L.T("מקום פנוי ביעד: ") + Fmt.Size(free) + (free > bytes ? "  ✓" : L.T("  ✗ ייתכן שלא יספיק לגיבוי ראשון מלא")) : L.T("לא ניתן לבדוק מקום פנוי ביעד.")) + "\n"
                + (longp > 0 ? L.T("נתיבים ארוכים מאוד: ") + longp + L.T(" (ייתכן שיידלגו)\n") : "")
                + L.T("בגיבוי חוזר מועתקים רק קבצים חדשים ושהשתנו."));
        }

        /// <summary>
        /// Steps run in order: validate the destination, require at least one source, save options,
        /// run, then refresh the status and offer the report.
        /// </summary>
        private void RunBackup()
        {
            if (!ValidDest(out string dest)) return;
            var src = CheckedSources();
            if (src.Count == 0) { Ui.Warn(this, L.T("לא נבחרו תיקיות לגיבוי.")); return; }
            // Saved before the run, so the chosen sources, destination and schedule persist even
            // if the backup fails or is cancelled.
            SaveOptions();
            // Read once here, so the run uses the value the checkbox had when the backup started.
            bool keep = keepVersions.Checked;
            var r = ProgressDialog.Run<BackupResult>(this, L.T("מגבה ובודק כל קובץ..."), true, d =>
                BackupEngine.Run(src, dest, keep, d.Control, p => d.ReportOp(L.T("מגבה"), p)));
            // With no result the status is left as it was.
            if (r == null) return;
            RefreshStatus();
            string msg = r.Summary();
            // At most the first five errors are listed; the full list is in the report.
            if (r.Errors.Count > 0) msg += L.T("\nשגיאות ראשונות:\n") + string.Join("\n", r.Errors.Take(5));
            msg += L.T("\n\nלפתוח את הדוח המלא?");
            if (Ui.Ask(this, msg, false)) Ui.OpenPath(r.ReportPath);
        }

        /// <summary>
        /// Uses the reports folder under BackupEngine.Root of the typed destination.
        /// </summary>
        private void OpenLastReport()
        {
            string dir = Path.Combine(BackupEngine.Root(customDest.Text), "reports");
            if (!Directory.Exists(dir)) { Ui.Info(this, L.T("אין עדיין דוחות ביעד הזה.")); return; }
            // Takes the .txt file whose full path sorts last. If the folder has no .txt files,
            // nothing happens.
            string last = Directory.GetFiles(dir, "*.txt").OrderByDescending(x => x).FirstOrDefault();
            if (last != null) Ui.OpenPath(last);
        }

        // ------------- restore

        private void BuildRestore()
        {
            var cb = Ui.Card(L.T("מאיזה גיבוי לשחזר"), L.T("בחר את הדיסק או התיקייה שבה נמצא הגיבוי. השחזור לא דורס קבצים: אם במחשב יש קובץ שונה באותו שם, הקובץ המשוחזר יישמר בשם עם '(משוחזר)'."));
            // Filled with the saved destination once, when the page is built; later changes on the
            // backup tab do not update it.
            restoreFrom = Ui.TextBox(AppSettings.Current.BackupDest, 460);
            Ui.Add(cb.Body, Ui.Row(Ui.Label(L.T("מיקום הגיבוי:"), Theme.Bold), Ui.FolderBox(restoreFrom),
                Ui.Button(L.T("בחר..."), "secondary", (s, e) => { string f = Ui.BrowseFolder(this, L.T("בחר את התיקייה או הכונן של הגיבוי"), restoreFrom.Text); if (f != null) restoreFrom.Text = f; }),
                Ui.Button(L.T("טען"), "primary", (s, e) => LoadBackup())), true);
            labels = Ui.List(L.T("תיקייה בגיבוי"), 260, L.T("המקום המקורי במחשב"), 460);
            // Checked rows decide which labels DoRestore passes to BackupEngine.Restore.
            labels.CheckBoxes = true;
            labels.Height = Theme.S(180);
            Ui.Add(cb.Body, labels, true);
            Ui.Add(cb.Body, Ui.Row(Ui.CheckAllButton(labels, true), Ui.CheckAllButton(labels, false)), true);
            Ui.Add(restorePanel, cb, true);

            var tb = Ui.Card(L.T("לאן לשחזר"));
            toOriginal = Ui.Radio(L.T("למקום המקורי (קבצים קיימים לא יידרסו)"), true);
            toOther = Ui.Radio(L.T("לתיקייה אחרת:"), false);
            restoreTo = Ui.TextBox("", 420);
            // The two sit in different panels, and Windows Forms makes radio buttons exclusive only among siblings.
            toOriginal.CheckedChanged += (s, e) => { if (toOriginal.Checked) toOther.Checked = false; };
            toOther.CheckedChanged += (s, e) => { if (toOther.Checked) toOriginal.Checked = false; };
            Ui.Add(tb.Body, toOriginal, true);
            // Choosing a folder also switches the choice to toOther.
            Ui.Add(tb.Body, Ui.Row(toOther, Ui.FolderBox(restoreTo),
                Ui.Button(L.T("בחר..."), "secondary", (s, e) => { string f = Ui.BrowseFolder(this, L.T("לאן לשחזר?")); if (f != null) { restoreTo.Text = f; toOther.Checked = true; } })), true);
            // The versions button opens the versions subfolder of the resolved root. It shows a
            // message only when the root resolved but that subfolder is missing, because a failed
            // Resolve has already warned.
            Ui.Add(tb.Body, Ui.Row(
                Ui.Button(L.T("שחזר"), "success", (s, e) => DoRestore()),
                Ui.Button(L.T("בדיקת שחזור (30 קבצים אקראיים)"), "primary", (s, e) =>
                {
                    // Resolve leaves loadedBackupRoot alone, so testing another location does not
                    // change the backup that the loaded labels came from.
                    string root = Resolve(); if (root == null) return;
                    // Checks 30 files and shows the text that RestoreTest returns.
                    Ui.Info(this, ProgressDialog.Run<string>(this, L.T("בודק שחזור..."), false, d => BackupEngine.RestoreTest(root, 30)));
                }),
                Ui.Button(L.T("גרסאות קודמות"), "secondary", (s, e) => { string root = Resolve(); if (root != null && Directory.Exists(Path.Combine(root, "versions"))) Ui.OpenPath(Path.Combine(root, "versions")); else if (root != null) Ui.Info(this, L.T("אין עדיין גרסאות קודמות בגיבוי הזה.")); })), true);
            Ui.Add(tb.Body, Ui.Wrap(L.T("בדיקת שחזור קוראת קבצים אקראיים מהגיבוי ומשווה אותם למקור. מומלץ להריץ אותה פעם בחודש."), 900, Theme.Small, Theme.Muted), true);
            Ui.Add(restorePanel, tb, true);
        }

        private string Resolve()
        {
            string sel = restoreFrom.Text.Trim();
            // Candidates are tried in this order: the folder as typed, then this machine's
            // subfolder, then every machine's subfolder. The first one holding sources.tsv wins;
            // only LoadBackup makes it loadedBackupRoot.
            var tries = new List<string> { sel, BackupEngine.Root(sel) };
            // Every child directory of this fixed subfolder becomes a candidate, in the
            // unspecified order GetDirectories returns them. If several machines' backups sit
            // there, whichever comes first wins.
            string hs = Path.Combine(sel, "PrivoRaBackup");
            if (Directory.Exists(hs)) tries.AddRange(Directory.GetDirectories(hs));
            foreach (string t in tries)
                if (File.Exists(Path.Combine(t, "sources.tsv"))) return t;
            // Callers return on null without any message of their own.
            Ui.Warn(this, L.T("לא נמצא גיבוי של GigaSpare במיקום הזה."));
            return null;
        }

        /// <summary>
        /// Shows the label-to-original-folder pairs read from the resolved backup.
        /// </summary>
        private void LoadBackup()
        {
            string root = Resolve(); if (root == null) return;
            loadedBackupRoot = root;
            // Cleared only after Resolve succeeds, so a failed load keeps the previous list.
            labels.Items.Clear();
            foreach (var kv in BackupEngine.ReadSources(root))
            {
                var it = new ListViewItem(kv.Key);
                it.SubItems.Add(kv.Value);
                // Every label starts checked, so by default a restore covers the whole backup.
                it.Checked = true;
                labels.Items.Add(it);
            }
        }

        /// <summary>
        /// Restores the checked labels from the loaded backup, either to their original folders
        /// (other is null) or into one chosen folder.
        /// </summary>
        private void DoRestore()
        {
            if (loadedBackupRoot == null || labels.CheckedItems.Count == 0) { Ui.Info(this, L.T("קודם טען גיבוי ובחר מה לשחזר.")); return; }
            string other = toOther.Checked ? restoreTo.Text.Trim() : null;
            // Fewer than three characters is rejected, so C: fails while C:\ passes.
            if (toOther.Checked && other.Length < 3) { Ui.Warn(this, L.T("בחר תיקייה לשחזור.")); return; }
            var sel = labels.CheckedItems.Cast<ListViewItem>().Select(i => i.Text).ToList();
            if (!Ui.Ask(this, L.T("לשחזר ") + sel.Count + L.T(" תיקיות ") + (other == null ? L.T("למקום המקורי") : L.T("אל ") + other) + L.T("?\nשום קובץ קיים לא יידרס."), false)) return;
            // Copied to a local first, so the running restore is not affected if another load
            // happens while it runs.
            string root = loadedBackupRoot;
            var rep = ProgressDialog.Run<OpReport>(this, L.T("משחזר ובודק כל קובץ..."), true, d =>
                BackupEngine.Restore(root, sel, other, d.Control, p => d.ReportOp(L.T("משחזר"), p)));
            // A null report means nothing is shown.
            if (rep != null) Ui.Info(this, rep.Summary(L.T("שוחזרו")));
        }

        // ------------- image

        private void BuildImage()
        {
            var ib = Ui.Card(L.T("תמונת מערכת מלאה של המחשב"),
                L.T("תמונת מערכת היא עותק של כל הכונן: Windows, תוכנות והגדרות. היא נוצרת בכלי ייעודי שונה מגיבוי קבצים. Windows כולל כלי כזה, ואפשר לפתוח אותו מכאן. הוא דורש דיסק חיצוני והרשאות מנהל."));
            // Each button opens a Windows tool through Start rather than doing any imaging here.
            Ui.Add(ib.Body, Ui.Row(
                Ui.Button(L.T("צור תמונת מערכת (כלי Windows)"), "primary", (s, e) => Start("control.exe", "/name Microsoft.BackupAndRestoreCenter")),
                Ui.Button(L.T("צור כונן שחזור (USB)"), "secondary", (s, e) => Start("RecoveryDrive.exe", "")),
                Ui.Button(L.T("היסטוריית קבצים של Windows"), "secondary", (s, e) => Start("control.exe", "/name Microsoft.FileHistory"))), true);
            Ui.Add(ib.Body, Ui.Wrap(L.T("טיפ: בחלון שנפתח בחר 'צור תמונת מערכת' ואז את הדיסק החיצוני. הגיבוי של GigaSpare משלים את זה ושומר את הקבצים האישיים שלך עם גרסאות קודמות."), 900, Theme.Small, Theme.Muted), true);
            Ui.Add(imagePanel, ib, true);
        }
        /// <summary>
        /// Any exception from Process.Start, such as a tool missing from this Windows edition, is
        /// shown as an error message instead of being thrown.
        /// </summary>
        private void Start(string exe, string args) { try { System.Diagnostics.Process.Start(exe, args); } catch (Exception ex) { Ui.Error(this, L.T("לא הצלחתי לפתוח את הכלי: ") + ex.Message); } }

        /// <summary>
        /// Setting the text raises TextChanged, so the tile highlight updates and the warning timer
        /// starts; then the backup tab is shown.
        /// </summary>
        public void SetDestination(string path) { customDest.Text = path; ShowTab(0); }
    }
}
