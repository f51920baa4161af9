/*
 * Builds a page of backup targets: ready drives other than the system drive, one card per detected
 * cloud sync folder, a network-path tester and some help text. No card copies files itself; each
 * target button passes a path to the backup page's SetDestination. The whole page is rebuilt on
 * every activation and after a drive refresh. Each rebuild first uses PageHelpers.Clear to dispose
 * the previous controls. PageHelpers also supplies the ready-drive list and the system drive root
 * that excludes the system disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    // "Cloud" page: external drives, detected cloud sync folders and network storage as backup targets.
    public class CloudPage : Page
    {
        public CloudPage() { }
        /// <summary>
        /// Rebuilding on each activation picks up newly attached drives or installed cloud apps;
        /// Build clears first, so cards never pile up.
        /// </summary>
        public override void OnActivated() { Build(); }

        /// <summary>
        /// Null-safe, case-insensitive substring match where the first hit wins, so a name
        /// containing two known words gets the earlier colour; unmatched names fall back to
        /// Theme.Primary.
        /// </summary>
        static Color CloudColor(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("dropbox")) return ColorTranslator.FromHtml("#0061FE");
            if (n.Contains("onedrive")) return ColorTranslator.FromHtml("#0364B8");
            if (n.Contains("google")) return ColorTranslator.FromHtml("#1E8E3E");
            if (n.Contains("icloud")) return ColorTranslator.FromHtml("#3693F3");
            return Theme.Primary;
        }

        void Build()
        {
            // Earlier controls are removed and disposed here, so Build can be called repeatedly on
            // the same Content panel.
            PageHelpers.Clear(Content);
            Add(Ui.PageHeader(Glyph.Cloud, L.T("ענן וסנכרון"), L.T("גיבוי לענן ולאחסון ברשת, דרך האפליקציות הרשמיות של השירותים.")));

            Card guide = Ui.Card(L.T("איך זה עובד ולמה זה בטוח"), null);
            Ui.Add(guide.Body, Ui.Wrap(L.T("• החיבור לחשבון שלך מתבצע באפליקציה הרשמית של השירות (OneDrive, Google Drive, Dropbox, iCloud). היא מתחברת בצורה מאובטחת ומעלה את הקבצים. GigaSpare לא מקבל את הסיסמה שלך ולא מתחבר לחשבון בעצמו.\n")
                 + L.T("• GigaSpare מעתיק את הקבצים לתיקייה של השירות ובודק כל קובץ. משם האפליקציה הרשמית מעלה אותם.\n")
                 + L.T("• שום קובץ לא נשלח לענן בלי שתבחר בזה.\n")
                 + L.T("• שים לב: סנכרון הוא לא גיבוי. קובץ שנמחק במחשב נמחק גם בענן. לכן הגיבוי לענן נעשה כעותק נפרד עם גרסאות קודמות, ולא מוחק כלום."), 980, null, null));
            Add(guide);

            // Two-column grid: the drives card goes in first, then one card per detected cloud, so
            // the order of Cloud.Detect sets the layout.
            TableLayoutPanel grid = Ui.Grid(2);
            // Settings are read once per build, so the "current destination" marker reflects the
            // state at the time the page was built.
            AppSettings settings = AppSettings.Current;

            // External drives
            Color driveColor = ColorTranslator.FromHtml("#3A3F4B");
            Card drives = Ui.Card(null, null); drives.Accent = driveColor;
            Ui.Add(drives.Body, Ui.Brand(L.T("כונן חיצוני או דיסק"), driveColor, Glyph.Drive));
            string sysRoot = PageHelpers.SystemRoot;
            // Drive names such as "C:\" are compared with the Windows root in the same form,
            // ignoring case, which hides only the system disk.
            var ext = PageHelpers.ReadyDrives().Where(d => !string.Equals(d.Name, sysRoot, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ext.Count == 0)
            {
                Ui.Add(drives.Body, Ui.Label(L.T("לא נמצאו דיסקים חיצוניים או תיקיות ענן. חבר דיסק ולחץ 'רענן כוננים', או בחר תיקייה ברשת."), Theme.Base, Theme.Muted));
                // Calls Drives.Ready with true, unlike the false used by ReadyDrives, then
                // rebuilds the whole page so any new drive shows up.
                Ui.Add(drives.Body, Ui.Row(Ui.Button(L.T("רענן כוננים"), "secondary", (s, e) => { Drives.Ready(true); Build(); })));
            }
            else
            {
                Ui.Add(drives.Body, Ui.Label(L.T("לחץ על כונן כדי לגבות אליו"), Theme.Base, Theme.Muted));
                var tiles = new FlowLayoutPanel { FlowDirection = L.Flow, WrapContents = true, AutoSize = true, MaximumSize = new Size(Theme.S(460), 0), BackColor = Color.Transparent };
                // Shows at most eight tiles, however many drives are ready.
                foreach (DriveInfo d in ext.Take(8))
                {
                    string root = d.RootDirectory.FullName;
                    // Declared inside the loop, so each tile's click handler keeps the path for
                    // its own drive.
                    string dest = Path.Combine(root, "GigaSpare Backup");
                    // The translated free-space label has its leading dot and spaces trimmed, so
                    // the second line starts with the label and then the formatted size.
                    tiles.Controls.Add(Ui.IconTile(root, Native.ShellName(root) + "\n" + L.T(" · פנוי ").TrimStart('·', ' ') + Fmt.Size(d.AvailableFreeSpace), (s, e) => {
                        Main.PageOf<BackupPage>("backup").SetDestination(dest);
                    }));
                }
                Ui.Add(drives.Body, tiles);
            }
            Ui.AddToGrid(grid, drives);

            // Connectors
            foreach (CloudInfo info in Cloud.Detect(false))
            {
                Color brand = CloudColor(info.Name);
                Card card = Ui.Card(null, null); card.Accent = brand;
                Ui.Add(card.Body, Ui.Brand(info.Name, brand, Glyph.Cloud));
                if (info.Installed)
                {
                    Ui.Add(card.Body, Ui.Row(Ui.IconLabel(Glyph.Check, Theme.Success, null), Ui.Label(L.T("מותקן ומחובר במחשב"), Theme.Bold, Theme.Success)));
                    Ui.Add(card.Body, Ui.Wrap(L.T("תיקייה: ") + info.Folder, 440, Theme.Small, Theme.Muted));
                    long free, total;
                    // The free-space line is shown only when FreeSpace succeeds for the sync
                    // folder; otherwise it is silently skipped.
                    if (Native.FreeSpace(info.Folder, out free, out total)) Ui.Add(card.Body, Ui.Label(L.T("מקום פנוי בכונן המקומי: ") + Fmt.Size(free), Theme.Small, Theme.Muted));
                    string dest = Path.Combine(info.Folder, L.T("GigaSpare - גיבוי"));
                    // A destination counts as this cloud when it sits under the sync folder; the
                    // test ends both at a separator, so a sibling such as "Dropbox (Work)" is not
                    // under "Dropbox", and is case-insensitive because Windows paths are.
                    char sep = Path.DirectorySeparatorChar;
                    // BackupDest also gets a trailing separator, so a destination equal to the
                    // sync folder itself matches. Example: folder "C:\U\Box\" trims to "C:\U\Box"
                    // plus "\"; a destination of "C:\U\Box" becomes "C:\U\Box\" and is active.
                    bool active = !string.IsNullOrEmpty(settings.BackupDest) && (settings.BackupDest + sep).StartsWith(info.Folder.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase);
                    // DateTime.MinValue marks "never backed up"; otherwise only the text before
                    // the first '|' of LastBackupResult is shown.
                    if (active) Ui.Add(card.Body, Ui.Wrap(L.T("זה יעד הגיבוי הנוכחי. ") + (settings.LastBackup == DateTime.MinValue ? L.T("עוד לא בוצע גיבוי.") : L.T("גיבוי אחרון: ") + Fmt.DateTime(settings.LastBackup) + " · " + settings.LastBackupResult.Split('|')[0]), 440, Theme.Base));
                    string folder = info.Folder;
                    Ui.Add(card.Body, Ui.Row(Ui.BrandButton(L.T("גבה לענן הזה"), brand, (s, e) => Main.PageOf<BackupPage>("backup").SetDestination(dest)),
                        Ui.Button(L.T("פתח תיקייה"), "secondary", (s, e) => Ui.OpenPath(folder))));
                }
                else
                {
                    Ui.Add(card.Body, Ui.Label(L.T("לא מותקן במחשב"), Theme.Bold, Theme.Muted));
                    Ui.Add(card.Body, Ui.Wrap(L.T("כדי לגבות ל-") + info.Name + L.T(", התקן את האפליקציה הרשמית והתחבר בה לחשבון שלך. אחר כך חזור לכאן."), 440, Theme.Small, Theme.Muted));
                    string url = info.DownloadUrl;
                    Ui.Add(card.Body, Ui.Row(Ui.BrandButton(L.T("הורד את האפליקציה הרשמית"), brand, (s, e) => Ui.OpenPath(url))));
                }
                Ui.AddToGrid(grid, card);
            }

            Add(grid);

            // Network drive
            Card net = Ui.Card(L.T("אחסון ברשת (NAS) או תיקייה משותפת במחשב אחר"), L.T("לדוגמה: \\\\NAS\\גיבויים או \\\\שם-המחשב\\תיקייה. ההתחברות לרשת נעשית ב-Windows (סייר הקבצים)."));
            // Pre-filled with the UNC prefix of two backslashes, so the user types only the server
            // and share.
            TextBox path = Ui.TextBox("\\\\", 420, true);
            Label res = Ui.Label("", Theme.Base);
            // The backup button passes the text exactly as typed; it does not depend on the test
            // button having been pressed or having passed.
            Ui.Add(net.Body, Ui.Row(path,
                Ui.Button(L.T("בדוק חיבור"), "secondary", (s, e) =>
                {
                    try
                    {
                        // Existence is checked first, so an unreachable share returns a failure
                        // message before any write is tried.
                        if (!Drives.ExistsQuick(path.Text, 5000)) { res.Text = L.T("✗ התיקייה לא נגישה. בדוק שהמחשב מחובר לרשת ושיש הרשאה."); res.ForeColor = Theme.Danger; return; }
                        // A random GUID file name avoids clashing with existing files; writing and
                        // then deleting it proves write access, not just read access.
                        string probe = Path.Combine(path.Text, ".hsp-test-" + Guid.NewGuid().ToString("N"));
                        File.WriteAllText(probe, "x"); File.Delete(probe);
                        long free, total;
                        // Free space is appended only when FreeSpace succeeds; otherwise the
                        // success message stands alone.
                        res.Text = L.T("✓ מחובר ואפשר לכתוב.") + (Native.FreeSpace(path.Text, out free, out total) ? L.T(" פנוי: ") + Fmt.Size(free) : "");
                        res.ForeColor = Theme.Success;
                    }
                    catch (Exception ex) { res.Text = "✗ " + ex.Message; res.ForeColor = Theme.Danger; }
                }),
                Ui.Button(L.T("גבה לכאן"), "success", (s, e) => Main.PageOf<BackupPage>("backup").SetDestination(path.Text))));
            Ui.Add(net.Body, res);
            Add(net);

            Card sync = Ui.Card(L.T("סנכרון בין מכשירים"), null);
            Ui.Add(sync.Body, Ui.Wrap(L.T("כדי לראות את הקבצים בטלפון, בטאבלט או במחשב אחר, התקן שם את אותה אפליקציית ענן והתחבר לאותו חשבון. כל מה שגיבית לתיקיית הענן יופיע שם אחרי ההעלאה. אם יש תקלה בהעלאה, אפשר לראות אותה באפליקציית הענן (הסמל ליד השעון)."), 980, null, null));
            Add(sync);
        }
    }

    // Shared helpers
    public static class PageHelpers
    {
        /// <summary>
        /// Always removes index 0 and disposes it until none remain. Layout is suspended so
        /// removals don't trigger relayouts, and rows are reset so the next Add starts at row zero.
        /// </summary>
        public static void Clear(TableLayoutPanel t)
        {
            t.SuspendLayout();
            while (t.Controls.Count > 0) { Control c = t.Controls[0]; t.Controls.RemoveAt(0); c.Dispose(); }
            t.RowStyles.Clear();
            t.RowCount = 0;
            t.ResumeLayout();
        }

        /// <summary>
        /// Maps the drive type to a translated label; any type not listed gets the generic drive
        /// label.
        /// </summary>
        public static string DriveTypeName(DriveInfo d)
        {
            switch (d.DriveType)
            {
                case DriveType.Fixed: return L.T("כונן פנימי");
                case DriveType.Removable: return L.T("כונן נשלף (USB)");
                case DriveType.Network: return L.T("כונן רשת");
                case DriveType.CDRom: return L.T("תקליטור");
                default: return L.T("כונן");
            }
        }

        /// <summary>
        /// Always passes false; only the refresh button passes true.
        /// </summary>
        public static List<DriveInfo> ReadyDrives() { return Drives.Ready(false); }

        /// <summary>
        /// Root of the Windows folder, for example "C:\Windows" gives "C:\". Falls back to "C:\"
        /// when the lookup throws or returns empty.
        /// </summary>
        public static string SystemRoot
        {
            get
            {
                try { string w = Environment.GetFolderPath(Environment.SpecialFolder.Windows); if (!string.IsNullOrEmpty(w)) return Path.GetPathRoot(w); }
                catch { }
                return "C:\\";
            }
        }
    }
}
