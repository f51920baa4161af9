/*
 * Builds the settings page as a series of cards whose controls are filled from AppSettings.Current
 * in the constructor and written back only when Save runs, which the buttons at the top and the
 * bottom both call. Save copies the control values into the settings, registers the backup and
 * cleanup tasks through Scheduler.Set, persists the settings and logs the save. It then reports
 * any warnings. After that, a language change closes Main with a restart requested, and a
 * dark-mode or font change calls Main.Rebuild. The page also lists the action log, opens
 * JournalDialog, and writes a speed report to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace PrivoRa {

    public class SettingsPage : Page {
        private ComboBox backupSched, cleanupSched, lang;
        /// <summary>
        /// Parallel to the items of the lang combo: the combo index i selects the code
        /// langCodes[i], and Save relies on this pairing.
        /// </summary>
        private List<string> langCodes;
        private TextBox backupTime;
        private CheckBox notify, dark, large;
        private NumericUpDown delLimit, typeAbove, blur, darkTh, similar, oldYears;
        private ListBox excluded;
        public SettingsPage() {
            AppSettings s = AppSettings.Current;
            Add(Ui.PageHeader(Glyph.Settings, L.T("הגדרות"), L.T("תזמון, התראות, נגישות, פרטיות, הגבלות מחיקה ויומן פעולות.")));
            Add(Ui.Row(Ui.Button(L.T("שמור הגדרות"), "success", delegate { Save(); })));

            Card cs = Ui.Card(L.T("תזמון"), null);
            backupSched = Ui.Combo(L.T("כבוי"), L.T("כל יום"), L.T("כל שבוע (יום ראשון)"));
            // Maps "daily" to 1 and "weekly" to 2; any other value, null included, maps to 0, the
            // off entry. Save applies the reverse mapping.
            backupSched.SelectedIndex = s.BackupSchedule == "daily" ? 1 : (s.BackupSchedule == "weekly" ? 2 : 0);
            backupTime = Ui.TextBox(s.BackupTime, 70, true);
            Ui.Add(cs.Body, Ui.Row(Ui.Label(L.T("גיבוי אוטומטי:"), Theme.Bold), backupSched, Ui.Label(L.T("בשעה")), backupTime), true);
            Ui.Add(cs.Body, Ui.Wrap(L.T("הגיבוי האוטומטי משתמש ביעד ובתיקיות שנבחרו במסך 'גיבוי מלא'."), 900, Theme.Small, Theme.Muted), true);
            cleanupSched = Ui.Combo(L.T("כבוי"), L.T("כל שבוע"));
            // Only "weekly" turns the reminder on; every other stored value shows as off.
            cleanupSched.SelectedIndex = s.CleanupReminder == "weekly" ? 1 : 0;
            Ui.Add(cs.Body, Ui.Row(Ui.Label(L.T("תזכורת לקבלת זיכרון:"), Theme.Bold), cleanupSched), true);
            Ui.Add(cs.Body, Ui.Wrap(L.T("התזכורת רק בודקת ומודיעה. היא אף פעם לא מוחקת לבד."), 900, Theme.Small, Theme.Muted), true);
            Add(cs);

            Card cd = Ui.Card(L.T("תצוגה, נגישות והתראות"), null);
            dark = Ui.Check(L.T("מצב כהה"), s.DarkMode);
            large = Ui.Check(L.T("אותיות גדולות"), s.LargeFont);
            notify = Ui.Check(L.T("הצג התראה בסוף גיבוי אוטומטי ובתזכורות"), s.Notifications);
            lang = Ui.Combo();
            langCodes = new List<string>();
            foreach (LangInfo li in L.Available) { lang.Items.Add(li.Name); langCodes.Add(li.Code); }
            // When the running L.Code is not in the list, FindIndex returns -1 and Math.Max turns
            // that into 0, the first language; the match ignores case.
            if (lang.Items.Count > 0) lang.SelectedIndex = Math.Max(0, langCodes.FindIndex(delegate(string c) { return string.Equals(c, L.Code, StringComparison.OrdinalIgnoreCase); }));
            lang.Width = Theme.S(220);
            Ui.Add(cd.Body, dark, true); Ui.Add(cd.Body, large, true); Ui.Add(cd.Body, notify, true);
            Ui.Add(cd.Body, Ui.Row(Ui.Label(L.T("שפה:"), Theme.Bold), lang), true);
            Ui.Add(cd.Body, Ui.Wrap(L.T("אפשר לעבוד גם רק עם המקלדת: Tab ו-Shift+Tab כדי לעבור בין רכיבים, Enter כדי לבחור, Ctrl+1 עד Ctrl+9 כדי לעבור בין המסכים."), 900, Theme.Small, Theme.Muted), true);
            Add(cd);

            Card cl = Ui.Card(L.T("הגבלות מחיקה"), null);
            delLimit = Num(1, 100000, s.DeleteLimit);
            typeAbove = Num(1, 100000, s.TypeConfirmAbove);
            Ui.Add(cl.Body, Ui.Row(Ui.Label(L.T("מספר הקבצים המרבי שאפשר למחוק בפעולה אחת:")), delLimit), true);
            Ui.Add(cl.Body, Ui.Row(Ui.Label(L.T("כשמוחקים יותר מ-")), typeAbove, Ui.Label(L.T("קבצים, צריך להקליד את המילה 'מחק' כדי לאשר"))), true);
            Ui.Add(cl.Body, Ui.Wrap(L.T("כל מחיקה עוברת לסל המיחזור. בכוננים בלי סל מיחזור (חיצוני או רשת) היא עוברת לתיקיית הסגר שאפשר לשחזר ממנה."), 900, Theme.Small, Theme.Muted), true);
            Add(cl);

            Card cc = Ui.Card(L.T("ניתוח תמונות (הכול במחשב שלך)"), null);
            // The thresholds are stored as doubles but shown as whole numbers, so 12.7 appears as
            // 12, and Save then writes 12.0 back.
            blur = Num(1, 1000, (int)s.BlurThreshold); darkTh = Num(1, 255, (int)s.DarkThreshold);
            similar = Num(1, 20, s.SimilarDistance); oldYears = Num(1, 50, s.OldYears);
            Ui.Add(cc.Body, Ui.Row(Ui.Label(L.T("רגישות לטשטוש (גבוה יותר = יותר תמונות ייחשבו מטושטשות):")), blur), true);
            Ui.Add(cc.Body, Ui.Row(Ui.Label(L.T("סף תמונה כהה (0-255):")), darkTh), true);
            Ui.Add(cc.Body, Ui.Row(Ui.Label(L.T("רמת דמיון לתמונות דומות (נמוך יותר = מחמיר יותר):")), similar), true);
            Ui.Add(cc.Body, Ui.Row(Ui.Label(L.T("תמונה נחשבת ישנה אחרי (שנים):")), oldYears), true);
            Add(cc);

            Card pr = Ui.Card(L.T("פרטיות"), null);
            Ui.Add(pr.Body, Ui.Wrap(L.T(
"• כל הסריקה והניתוח (תאריכים, כפולים, טשטוש, דמיון) נעשים במחשב שלך.\n"+
"• התוכנה לא מתחברת לאינטרנט ולא שולחת שום קובץ או נתון. היא רק פותחת דפי הורדה של אפליקציות ענן כשאתה מבקש.\n"+
"• אין בתוכנה ניתוח AI בענן.\n"+
"• ההגדרות, היומן והקטלוג נשמרים אצלך בתיקייה:\n") + AppPaths.Data, 900), true);
            Add(pr);

            Card ex = Ui.Card(L.T("תיקיות שלא ייסרקו"), null);
            excluded = new ListBox(); excluded.Height = Theme.S(110); excluded.RightToLeft = RightToLeft.No; excluded.Font = Theme.Base;
            foreach (string p in s.ExcludedFolders) excluded.Items.Add(p);
            Ui.Add(ex.Body, excluded, true);
            // A null result from BrowseFolder adds nothing. Any other path is appended as is, and
            // Save stores the list exactly as it stands.
            Ui.Add(ex.Body, Ui.Row(Ui.Button(L.T("הוסף..."), "secondary", delegate { string p = Ui.BrowseFolder(this, L.T("תיקייה שלא תיסרק")); if (p != null) excluded.Items.Add(p); }),
                Ui.Button(L.T("הסר"), "secondary", delegate { if (excluded.SelectedItem != null) excluded.Items.Remove(excluded.SelectedItem); })), true);
            Ui.Add(ex.Body, Ui.Wrap(L.T("תמיד מדולגות: AppData, Tor Browser, node_modules, תיקיות מערכת ותיקיות נסתרות."), 900, Theme.Small, Theme.Muted), true);
            Add(ex);

            Card lg = Ui.Card(L.T("יומן פעולות"), null);
            ListView lv = Ui.List(L.T("זמן"), 150, L.T("פעולה"), 130, L.T("פרטים"), 700);
            lv.Height = Theme.S(260);
            // Each row from ActionLog.Read is expected to hold at least time, action and details.
            foreach (string[] row in ActionLog.Read(300)) lv.Items.Add(new ListViewItem(new string[] { row[0], row[1], row[2] }));
            Ui.Add(lg.Body, lv, true);
            Ui.Add(lg.Body, Ui.Row(Ui.Button(L.T("פתח את קובץ היומן"), "secondary", delegate { Ui.OpenPath(ActionLog.FilePath); }),
                Ui.Button(L.T("יומן אבחון (תקיעות ושגיאות)"), "secondary", delegate { if (File.Exists(AppDiag.FilePath)) Ui.OpenPath(AppDiag.FilePath); else Ui.Info(this, "יומן האבחון ריק."); }),
                Ui.Button(L.T("שחזור והמשך פעולות"), "secondary", delegate { JournalDialog.Show(this); }),
                Ui.Button(L.T("בדיקת מהירות ושמירת דוח"), "primary", delegate { SpeedReport(); })), true);
            Add(lg);

            Add(Ui.Row(Ui.Button(L.T("שמור הגדרות"), "success", delegate { Save(); })));
        }

        /// <summary>
        /// Clamps before assigning, because NumericUpDown throws when Value is outside Minimum and
        /// Maximum; for example a stored 0 with min 1 becomes 1, and 150000 with max 100000 becomes
        /// 100000.
        /// </summary>
        private static NumericUpDown Num(int min, int max, int value) {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = Theme.S(90), Font = Theme.Base };
        }

        /// <summary>
        /// Runs Main.SpeedCheck, builds a text report with system details, the check rows and the
        /// tail of the diagnostic log, saves it to the desktop and shows the rows.
        /// </summary>
        private void SpeedReport() {
            StringBuilder sb = new StringBuilder();
            // The stopwatch starts before the check, so the Total line covers the check plus the
            // header lines built afterwards.
            Stopwatch total = Stopwatch.StartNew(); Cursor = Cursors.WaitCursor;
            List<string> rows;
            // The finally block restores the cursor even if SpeedCheck throws; that exception
            // still leaves the method before any report is written.
            try { rows = Main.SpeedCheck(); } finally { Cursor = Cursors.Default; }
            sb.AppendLine("GigaSpare 1.0.10 · " + Environment.OSVersion + " · " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + " · CPUs " + Environment.ProcessorCount);
            sb.AppendLine("Language: " + L.Code + " · DPI: " + Theme.Dpi.ToString("0.00") + " · Files in last scan: " + (AppState.Files == null ? "none" : AppState.Files.Count.ToString()));
            // WorkingSet is in bytes and integer division truncates it, so 157,286,400 bytes
            // prints as 150 MB.
            sb.AppendLine("Memory used by GigaSpare: " + (Environment.WorkingSet / (1024 * 1024)) + " MB");
            sb.AppendLine();
            sb.AppendLine("Screens:");
            foreach (string r in rows) sb.AppendLine("  " + r);
            sb.AppendLine("Total: " + total.ElapsedMilliseconds + " ms");
            sb.AppendLine();
            sb.AppendLine("---- debug.log (last 400 lines) ----");
            try {
                if (File.Exists(AppDiag.FilePath)) {
                    // Reverse, Take and Reverse keep the last 400 lines in their original order,
                    // and any read failure is swallowed so the report is still written.
                    foreach (string l in File.ReadAllLines(AppDiag.FilePath).Reverse().Take(400).Reverse()) sb.AppendLine(l);
                }
            } catch {}
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GigaSpare-report.txt");
            // If the write fails, the error is shown and the method returns before the success
            // message.
            try { File.WriteAllText(file, sb.ToString(), Encoding.UTF8); } catch (Exception ex) { Ui.Error(this, ex.Message); return; }
            Ui.Info(this, L.T("הדוח נשמר בשולחן העבודה: ") + Path.GetFileName(file) + "\n\n" + string.Join("\n", rows));
        }

        private void Save() {
            AppSettings s = AppSettings.Current;
            // Computed before the settings are overwritten below, or the comparison would always
            // be false.
            bool uiChanged = (s.DarkMode != dark.Checked) || (s.LargeFont != large.Checked);
            // With no selection the saved language is kept.
            string chosenLang = lang.SelectedIndex >= 0 ? langCodes[lang.SelectedIndex] : s.Language;
            // Compared with L.Code, the language actually running, so reselecting a saved but not
            // yet applied language still counts as a change.
            bool langChanged = !string.Equals(chosenLang, L.Code, StringComparison.OrdinalIgnoreCase);
            if (langChanged) { s.Language = chosenLang; s.LanguageOfferDeclined = L.SystemLanguage(); }
            s.DarkMode = dark.Checked; s.LargeFont = large.Checked; s.Notifications = notify.Checked;
            s.DeleteLimit = (int)delLimit.Value; s.TypeConfirmAbove = (int)typeAbove.Value;
            s.BlurThreshold = (double)blur.Value; s.DarkThreshold = (double)darkTh.Value;
            s.SimilarDistance = (int)similar.Value; s.OldYears = (int)oldYears.Value;
            // The list box holds only the strings added above, so the cast yields the folder
            // paths.
            s.ExcludedFolders = excluded.Items.Cast<string>().ToList();

            List<string> warnings = new List<string>();
            string sched = backupSched.SelectedIndex == 1 ? "daily" : (backupSched.SelectedIndex == 2 ? "weekly" : "off");
            // Unparsable text falls back to 21:00, and parsed times are normalized to 24-hour
            // HH:mm, so 9:05 becomes 09:05.
            DateTime t; string tm = DateTime.TryParse(backupTime.Text, out t) ? t.ToString("HH:mm") : "21:00";
            string res = Scheduler.Set("Backup", sched, "/backup", tm);
            // The schedule and its time are stored only when Scheduler.Set returns null; otherwise
            // the old values stay and the message becomes a warning.
            if (res == null) { s.BackupSchedule = sched; s.BackupTime = tm; } else warnings.Add(L.T("גיבוי אוטומטי: ") + res);
            string cleanSched = cleanupSched.SelectedIndex == 1 ? "weekly" : "off";
            // The cleanup reminder always uses a fixed 19:00 time.
            res = Scheduler.Set("CleanupReminder", cleanSched, "/cleanup-reminder", "19:00");
            if (res == null) s.CleanupReminder = cleanSched; else warnings.Add(L.T("תזכורת: ") + res);
            // Saved after both scheduler calls, so a failed registration leaves the old schedule
            // values on disk.
            s.Save();
            ActionLog.Write(L.T("הגדרות"), L.T("נשמרו"));
            // This warning does not stop the save; it only tells the user the backup has no
            // destination yet.
            if (sched != "off" && string.IsNullOrEmpty(s.BackupDest)) warnings.Add(L.T("שים לב: עדיין לא נבחר יעד גיבוי במסך 'גיבוי מלא'."));
            Ui.Info(this, warnings.Count == 0 ? L.T("ההגדרות נשמרו.") : L.T("ההגדרות נשמרו, עם הערות:\n") + string.Join("\n", warnings));
            // A language change ends the method here; the return skips Rebuild because the window
            // is closing for a restart.
            if (langChanged) { Program.RestartRequested = true; Main.Close(); return; }
            if (uiChanged) Main.Rebuild();
        }
    }
}
