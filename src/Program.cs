using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRa
{
    public static class Program
    {
        /// <summary>Set before the main window closes when the program must start again, e.g. after a language change.</summary>
        public static bool RestartRequested;

        /// <summary>
        /// No arguments: the window. "/backup" and "/cleanup-reminder" are what the scheduled tasks start
        /// (Scheduler.Set): they run without the window and end with a notification.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppDiag.Write("start " + string.Join(" ", args));
            if (args.Contains("/backup", StringComparer.OrdinalIgnoreCase)) { ScheduledBackup(); return; }
            if (args.Contains("/cleanup-reminder", StringComparer.OrdinalIgnoreCase)) { CleanupReminder(); return; }
            Splash.Show();
            Application.Run(new MainForm());
            if (RestartRequested) Process.Start(Application.ExecutablePath);
        }

        /// <summary>
        /// Backs up the saved folders to the saved destination. The task fires whether or not the
        /// destination is plugged in, so without it nothing happens; the backup page made the folder
        /// when the destination was chosen.
        /// </summary>
        private static void ScheduledBackup()
        {
            var s = AppSettings.Current;
            if (string.IsNullOrEmpty(s.BackupDest) || !Drives.ExistsQuick(s.BackupDest, 5000))
            {
                AppDiag.Write("scheduled backup: destination not connected: " + s.BackupDest);
                return;
            }
            BackupResult r;
            try { r = BackupEngine.Run(s.BackupSources.Where(Directory.Exists).ToList(), s.BackupDest, s.BackupKeepVersions, new OpControl(), null); }
            catch (Exception ex)
            {
                AppDiag.Write("ERROR scheduled backup: " + ex);
                Notify(L.T("הגיבוי האוטומטי נכשל"), ex.Message, ToolTipIcon.Error);
                return;
            }
            Notify(L.T("גיבוי אוטומטי: ") + s.LastBackupResult.Split('|')[0].Trim(), r.Summary(), r.Errors.Count == 0 ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }

        /// <summary>Works out what can be freed and says so. It only reads: the user cleans from the Space page.</summary>
        private static void CleanupReminder()
        {
            var files = Scanner.Scan(AppSettings.Current.Sources, null, CancellationToken.None, null);
            long bytes = Cleanup.Analyze(files).Sum(c => c.Bytes);
            string text = L.T("אפשר לפנות בבטחה ") + Fmt.Size(bytes) + L.T(". פתח את GigaSpare ובחר 'עוד זיכרון'. שום דבר לא נמחק.");
            ActionLog.Write(L.T("תזכורת"), text);
            Notify(L.T("תזכורת לקבלת זיכרון"), text, ToolTipIcon.Info);
        }

        /// <summary>A balloon from the notification area, when notifications are on; it stays about ten seconds.</summary>
        private static void Notify(string title, string text, ToolTipIcon icon)
        {
            if (!AppSettings.Current.Notifications) return;
            using (var ni = new NotifyIcon { Icon = SystemIcons.Information, Text = "GigaSpare", Visible = true })
            using (var t = new System.Windows.Forms.Timer { Interval = 10000 })
            {
                t.Tick += delegate { t.Stop(); Application.ExitThread(); };
                ni.BalloonTipClicked += delegate { Application.ExitThread(); };
                ni.ShowBalloonTip(10000, title, text, icon);
                t.Start();
                Application.Run();
                ni.Visible = false;
            }
        }
    }
}
