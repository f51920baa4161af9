/*
 * Flags files whose name or leading bytes suggest hidden executable content. Check applies its
 * rules in a fixed order and returns the reason for the first match, or null. The rules are a
 * document or media extension followed by an executable one, an Android package extension, a
 * harmless-looking extension whose first bytes carry an executable or ZIP signature, and a script
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace PrivoRa
{
    public static class Suspicious
    {
        /// <summary>
        /// Requires the executable extension to be last and allows whitespace before it, so
        /// "photo.jpg .exe" matches but "photo.exe.jpg" does not.
        /// </summary>
        private static readonly Regex DoubleExt = new Regex(@"\.(jpe?g|png|gif|bmp|webp|heic|pdf|docx?|xlsx?|pptx?|txt|rtf|mp4|mov|avi|mkv|mp3|wav|zip|rar)\s*\.(exe|scr|com|pif|bat|cmd|vbs|vbe|js|jse|wsf|wsh|hta|ps1|msi|lnk|apk|jar)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly HashSet<string> Scripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".scr", ".pif", ".com", ".cmd", ".bat", ".ps1", ".jar" };
        /// <summary>
        /// Office formats such as .docx are ZIP containers and are left out of this set, so their
        /// PK header is never flagged.
        /// </summary>
        private static readonly HashSet<string> LooksHarmless = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".pdf", ".txt", ".rtf", ".mp4", ".mov", ".avi", ".mkv", ".mp3", ".wav", ".m4a" };

        // Why something looks suspicious, or null.
        public static string Check(FileEntry e)
        {
            string name = e.Name;
            if (DoubleExt.IsMatch(name)) return L.T("סיומת כפולה: נראה כמו מסמך או תמונה, אבל זו תוכנה");
            if (e.Ext.Equals(".apk", StringComparison.OrdinalIgnoreCase) || e.Ext.Equals(".xapk", StringComparison.OrdinalIgnoreCase))
                return L.T("קובץ התקנה של אפליקציית Android");
            // Disguised: claims to be a document/picture but content says executable or archive.
            if (LooksHarmless.Contains(e.Ext) && !e.CloudOnly && e.Size >= 4)
            {
                byte[] b = new byte[4];
                try { using (var fs = new FileStream(e.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) if (fs.Read(b, 0, 4) < 4) return null; }
                catch { return null; }
                // Compared against the MZ, ELF and ZIP local-header signatures; MZ only needs its
                // first two bytes.
                if (b[0] == 'M' && b[1] == 'Z') return L.T("מוסווה: השם אומר תמונה או מסמך, אבל התוכן הוא תוכנה");
                if (b[0] == 0x7F && b[1] == 'E' && b[2] == 'L' && b[3] == 'F') return L.T("מוסווה: השם אומר תמונה או מסמך, אבל התוכן הוא תוכנה");
                if (b[0] == 'P' && b[1] == 'K' && b[2] == 3 && b[3] == 4) return L.T("מוסווה: השם אומר תמונה או מסמך, אבל התוכן הוא חבילה או אפליקציה");
            }
            if (Scripts.Contains(e.Ext)) return L.T("סקריפט שמריץ פקודות במחשב");
            return null;
        }
    }
}
