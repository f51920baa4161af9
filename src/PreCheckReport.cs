using System.Collections.Generic;
using System.Text;

namespace PrivoRa
{
    /// <summary>What CopyEngine.PreCheck found before a copy or move: space, conflicts, locked files, permissions.</summary>
    public class PreCheckReport
    {
        public string DestRoot, DestError;
        public int Count;
        public long Bytes;
        /// <summary>-1 when the free space could not be read.</summary>
        public long Free = -1;
        public bool SameVolume;
        public bool DestWritable = true;
        public List<string> LongPaths = new List<string>();
        public List<string> Missing = new List<string>();
        public List<string> AccessDenied = new List<string>();
        public List<string> Locked = new List<string>();
        public List<string> SameContentAtDest = new List<string>();
        public List<string> NameConflicts = new List<string>();

        /// <summary>
        /// Only a destination that cannot be written or lacks the room blocks the run. A move on the same
        /// drive is a rename and needs no room. Files that are missing, locked or unreadable fail one by
        /// one in the run, and name conflicts get a new name, so those only inform.
        /// </summary>
        public bool CanRun { get { return Count > 0 && DestWritable && (SameVolume || Free < 0 || Free >= Bytes); } }

        public string Summary()
        {
            var sb = new StringBuilder();
            sb.AppendLine(L.T("קבצים: ") + Count + " (" + Fmt.Size(Bytes) + ")");
            if (SameVolume) sb.AppendLine(L.T("✓ אותו כונן: הקבצים יועברו בלי להעתיק, לא צריך מקום נוסף."));
            else if (Free < 0) sb.AppendLine(L.T("לא ניתן לבדוק מקום פנוי ביעד."));
            else sb.AppendLine(L.T("מקום פנוי ביעד: ") + Fmt.Size(Free) + (Free >= Bytes ? "  ✓" : L.T("  ✗ אין מספיק מקום")));
            if (!DestWritable) sb.AppendLine(L.T("✗ אי אפשר לכתוב ליעד: ") + DestError);
            Line(sb, Missing, L.T("✗ קבצים שלא נמצאו במקור: "));
            Line(sb, AccessDenied, L.T("✗ אין הרשאה לקרוא: "));
            Line(sb, Locked, L.T("✗ קבצים נעולים (פתוחים בתוכנה אחרת): "));
            Line(sb, LongPaths, L.T("נתיבים ארוכים מאוד: "));
            Line(sb, SameContentAtDest, L.T("כבר קיימים ביעד עם תוכן זהה (ידולגו): "));
            Line(sb, NameConflicts, L.T("שמות תפוסים (יקבלו שם חדש, שום קובץ לא יידרס): "));
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, List<string> list, string title)
        {
            if (list.Count > 0) sb.AppendLine(title + list.Count);
        }
    }
}
