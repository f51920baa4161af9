using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>
    /// The one way the pages delete files: within the delete limit, after a double confirmation (the
    /// typed word above the threshold), through SafeDelete, so everything goes to the recycle bin or
    /// the quarantine with a journal.
    /// </summary>
    public static class DeleteFlow
    {
        /// <summary>True when files were deleted.</summary>
        public static bool Run(IWin32Window owner, List<string> paths, string title)
        {
            if (paths == null || paths.Count == 0) return false;
            var st = AppSettings.Current;
            if (paths.Count > st.DeleteLimit)
            {
                Ui.Warn(owner, L.T("יותר מדי קבצים בבת אחת (") + paths.Count + L.T("). אפשר להעלות את המגבלה בהגדרות."));
                return false;
            }
            long bytes = paths.Sum(p => { try { return new FileInfo(p).Length; } catch { return 0L; } });
            if (!Ui.Ask(owner, title + "\n\n" + L.T("להעביר ") + paths.Count.ToString("N0") + L.T(" קבצים (") + Fmt.Size(bytes) + L.T(") לסל המיחזור?\nבכוננים בלי סל מיחזור הם יעברו לתיקיית הסגר שאפשר לשחזר ממנה."), true)) return false;
            if (paths.Count > st.TypeConfirmAbove)
            {
                string w = Ui.Prompt(owner, title, L.T("כדי לאשר מחיקה של ") + paths.Count.ToString("N0") + L.T(" קבצים, הקלד: מחק"), false);
                if (w == null || w.Trim() != L.T("מחק")) { Ui.Info(owner, L.T("לא נמחק כלום.")); return false; }
            }
            else if (!Ui.Ask(owner, L.T("בטוח? ") + paths.Count.ToString("N0") + L.T(" קבצים יועברו לסל המיחזור."), true)) return false;

            string msg = ProgressDialog.Run(owner, L.T("מעביר לסל המיחזור..."), false, d =>
                SafeDelete.Run(paths, title, d.Control, p => d.ReportOp(L.T("מוחק"), p)));
            if (msg != null) Ui.Info(owner, msg);
            return paths.Any(p => !File.Exists(p));
        }
    }
}
