/*
 * Holds the counters and error list of one backup run and turns them into a multi-line text
 * summary. Summary always prints the counters for new, updated, versioned, unchanged, errors and
 * bytes, and adds the cancellation line and the skipped-cloud count only when they apply.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace PrivoRa
{
    public class BackupResult
    {
        public int New, Updated, Unchanged, Versioned, SkippedCloud;
        public bool Cancelled;
        public long Bytes;
        public string ReportPath;
        public List<string> Errors = new List<string>();

        public string Summary()
        {
            var sb = new StringBuilder();
            // The cancellation line goes first and only when Cancelled is set.
            if (Cancelled) sb.AppendLine(L.T("הגיבוי נעצר. הרצה חוזרת תמשיך מאותה נקודה."));
            sb.AppendLine(L.T("קבצים חדשים שגובו ונבדקו: ") + New);
            sb.AppendLine(L.T("קבצים שהשתנו וגובו מחדש: ") + Updated + L.T("  (גרסאות קודמות נשמרו: ") + Versioned + ")");
            sb.AppendLine(L.T("ללא שינוי: ") + Unchanged);
            // Left out entirely when zero, unlike the other counters.
            if (SkippedCloud > 0) sb.AppendLine(L.T("דולגו קבצים שנמצאים רק בענן ולא במחשב: ") + SkippedCloud);
            sb.AppendLine(L.T("שגיאות: ") + Errors.Count);
            sb.AppendLine(L.T("הועתקו: ") + Fmt.Size(Bytes));
            return sb.ToString();
        }
    }
}
