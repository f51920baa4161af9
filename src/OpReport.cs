using System.Collections.Generic;
using System.Text;

namespace PrivoRa
{
    /// <summary>The outcome of CopyEngine.Execute, shown to the user as a message.</summary>
    public class OpReport
    {
        public string JournalPath;
        public bool Cancelled;
        public int Copied, Moved, SkippedSame, Renamed;
        public long Bytes;
        public List<string> Errors = new List<string>();

        /// <summary>One count a line; verb names what happened to the copies, e.g. "הועתקו" or "שוחזרו".</summary>
        public string Summary(string verb)
        {
            var sb = new StringBuilder();
            if (Cancelled) sb.AppendLine(L.T("הפעולה נעצרה. אפשר להמשיך אותה במסך 'שחזור והמשך פעולות'."));
            sb.AppendLine(verb + L.T(" ונבדקו: ") + Copied);
            if (Moved > 0) sb.AppendLine(L.T("הועברו: ") + Moved);
            sb.AppendLine(L.T("כבר היו ביעד עם תוכן זהה: ") + SkippedSame);
            if (Renamed > 0) sb.AppendLine(L.T("קיבלו שם חדש כי השם היה תפוס: ") + Renamed);
            sb.AppendLine(L.T("שגיאות: ") + Errors.Count);
            sb.AppendLine(L.T("נפח: ") + Fmt.Size(Bytes));
            return sb.ToString();
        }
    }
}
