using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>The scan the pages share, and the image analysis made from it.</summary>
    public static class AppState
    {
        /// <summary>null until the first scan.</summary>
        public static List<FileEntry> Files;
        public static DateTime ScanTime;
        public static List<DupGroup> ExactDups = new List<DupGroup>();
        public static List<DupGroup> Similar = new List<DupGroup>();
        public static bool FullyAnalyzed;
        public static event Action Changed;

        public static IEnumerable<FileEntry> Media
        {
            get { return (Files ?? new List<FileEntry>()).Where(f => f.Kind == FileKind.Image || f.Kind == FileKind.Video); }
        }

        /// <summary>A dropped scan (Files null) is no longer analysed, so the pages ask to scan and analyse again.</summary>
        public static void RaiseChanged() { if (Files == null) FullyAnalyzed = false; if (Changed != null) Changed(); }

        /// <summary>
        /// Scans the chosen folders with progress; false when cancelled. withDefaults adds the default
        /// folders (pictures, desktop, downloads, documents...), so the smart check looks at all of them.
        /// </summary>
        public static bool Scan(IWin32Window owner, bool withDefaults = false)
        {
            var roots = AppSettings.Current.Sources.ToList();
            if (withDefaults) roots = roots.Concat(AppPaths.DefaultSources()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var files = ProgressDialog.Run(owner, L.T("סורק את התיקיות (קריאה בלבד)..."), false, d =>
                Scanner.Scan(roots, null, d.Control.Cts.Token, p => d.Report(L.T("נמצאו ") + p.Files.ToString("N0") + L.T(" קבצים · ") + Fmt.Size(p.Bytes), -1, p.Current)));
            if (files == null) return false;
            Files = files;
            ScanTime = DateTime.Now;
            ExactDups = new List<DupGroup>();
            Similar = new List<DupGroup>();
            FullyAnalyzed = false;
            RaiseChanged();
            return true;
        }

        /// <summary>Asks before the first scan; false when declined or cancelled.</summary>
        public static bool EnsureScanned(IWin32Window owner)
        {
            if (Files != null) return true;
            if (!Ui.Ask(owner, L.T("צריך קודם לסרוק את התיקיות. הסריקה רק קוראת ולא משנה כלום.\nלסרוק עכשיו?"))) return false;
            return Scan(owner);
        }

        /// <summary>Full image analysis, then exact duplicates among the media and similar images; false when cancelled.</summary>
        public static bool EnsureAnalyzed(IWin32Window owner)
        {
            if (FullyAnalyzed) return true;
            if (!EnsureScanned(owner)) return false;
            var media = Media.ToList();
            var images = media.Where(f => f.Kind == FileKind.Image).ToList();
            int distance = AppSettings.Current.SimilarDistance;
            var done = ProgressDialog.Run(owner, L.T("מנתח את התמונות (קריאה בלבד)..."), true, d =>
            {
                var ct = d.Control.Cts.Token;
                ImageAnalyzer.AnalyzeAll(images, true, ct, (a, b) => d.Report(L.T("מנתח תמונות: ") + a + " / " + b, (double)a / Math.Max(1, b)));
                var exact = Duplicates.Exact(media, ct, (a, b) => d.Report(L.T("מחפש כפולים: ") + a + " / " + b, (double)a / Math.Max(1, b)));
                d.Report(L.T("מחפש תמונות דומות..."), -1);
                return Tuple.Create(exact, Duplicates.Similar(images, distance));
            });
            if (done == null) return false;
            ExactDups = done.Item1;
            Similar = done.Item2;
            FullyAnalyzed = true;
            RaiseChanged();
            return true;
        }

        /// <summary>Drops deleted files from the scan and from the groups, which keep only what still has a pair.</summary>
        public static void Forget(IEnumerable<string> paths)
        {
            var gone = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            if (Files != null) Files = Files.Where(f => !gone.Contains(f.Path)).ToList();
            foreach (var list in new[] { ExactDups, Similar })
            {
                foreach (var g in list) g.Items.RemoveAll(f => gone.Contains(f.Path));
                list.RemoveAll(g => g.Items.Count < 2);
            }
            RaiseChanged();
        }
    }
}
