/*
 * Catalogues files on local drives and enriches image entries for later grouping. Scanner walks
 * the root folders and turns each file into a FileEntry. FileTypes fills in its kind, its origin
 * and a first best date. ImageAnalyzer then reads EXIF data and computes brightness, sharpness and
 * a 64-bit difference hash, and Hasher adds a SHA-256 digest when needed. Both consult
 * AnalysisCache before doing the work and store into it afterwards. DupGroup holds the entries
 * that this analysis has placed together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrivoRa
{
    // ------------------------------------------------------------------ entity

    public class FileEntry
    {
        /// <summary>
        /// Absolute path as returned by FileInfo.FullName; Folder, Name and Key are all derived
        /// from it on each access.
        /// </summary>
        public string Path;
        public long Size;
        public DateTime Modified;
        public DateTime Created;
        public string Ext;
        public FileKind Kind;

        /// <summary>
        /// Scan sets this from the name or the file-system times, and Analyze replaces it when the
        /// image carries a usable EXIF date, always together with DateSource.
        /// </summary>
        public DateTime BestDate;
        public string DateSource;
        /// <summary>
        /// Holds one of the Origins values; IsScreenshot compares against Origins.Screenshot, so
        /// any other string never counts as a screenshot.
        /// </summary>
        public string Origin;

        // analysis (images)
        public bool Analyzed;
        /// <summary>
        /// ExifRead covers the cheap metadata pass and Analyzed covers the pixel pass. Analyze sets
        /// both even when reading fails, so a broken file is not retried in later runs.
        /// </summary>
        public bool ExifRead;
        public bool HasExifDate;
        public bool HasGps;
        public string Camera;
        public int Width, Height;
        /// <summary>
        /// A value of -1 means the pixel pass has not produced a result for this entry.
        /// </summary>
        public double Sharpness = -1, Brightness = -1;
        /// <summary>
        /// HasPHash separates a real hash of 0 from a hash that was never computed.
        /// </summary>
        public bool HasPHash;
        public ulong PHash;
        public string Sha256;
        public bool CloudOnly;
        /// <summary>
        /// Set before AnalysisCache.Apply is called on this entry, so cached values are looked up
        /// at most once.
        /// </summary>
        public bool CacheChecked;

        public string Folder { get { return System.IO.Path.GetDirectoryName(Path); } }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public bool IsScreenshot { get { return Origin == Origins.Screenshot; } }
        /// <summary>
        /// Identity of one version of a file. For example, "C:\A\x.JPG" of 100 bytes gives
        /// "c:\a\x.jpg|100|" plus the UTC tick count, so an edit that changes size or write time
        /// yields a new key.
        /// </summary>
        public string Key { get { return Path.ToLowerInvariant() + "|" + Size + "|" + Modified.ToUniversalTime().Ticks; } }
    }

    public static class Origins
    {
        /// <summary>
        /// Computed once at type initialisation; origins are compared by string equality against
        /// these fields, so they must stay the single source of the labels.
        /// </summary>
        public static readonly string WhatsApp = L.T("וואטסאפ");
        public static readonly string Telegram = L.T("טלגרם");
        public static readonly string TikTok = L.T("טיקטוק");
        public static readonly string Instagram = L.T("אינסטגרם");
        public static readonly string Facebook = L.T("פייסבוק ומסנג'ר");
        public static readonly string Camera = L.T("מצלמה");
        public static readonly string Screenshot = L.T("צילומי מסך");
        public static readonly string Downloads = L.T("הורדות");
        public static readonly string Documents = L.T("מסמכים");
        public static readonly string Other = L.T("אחר");
    }

    public static partial class FileTypes
    {
        /// <summary>
        /// Splits a space-separated extension list into a case-insensitive set, so ".JPG" and
        /// ".jpg" both match.
        /// </summary>
        private static HashSet<string> Set(string s)
        {
            return new HashSet<string>(s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        }

        public static readonly HashSet<string> Images = Set(".jpg .jpeg .jfif .png .gif .heic .heif .webp .bmp .tif .tiff .dng .cr2 .nef .arw .raw");
        public static readonly HashSet<string> Videos = Set(".mp4 .mov .3gp .avi .mkv .m4v .wmv .mts .webm");
        public static readonly HashSet<string> Docs = Set(".pdf .doc .docx .xls .xlsx .ppt .pptx .txt .rtf .odt .ods .csv .md");
        public static readonly HashSet<string> Audio = Set(".mp3 .wav .m4a .aac .flac .ogg .wma .opus");
        public static readonly HashSet<string> Archives = Set(".zip .rar .7z .tar .gz .tgz .cab");
        public static readonly HashSet<string> Installers = Set(".exe .msi .msix .appx");
        /// <summary>Formats GDI+ decodes — HEIC/RAW are catalogued but analysis falls back to the shell thumbnail.</summary>
        public static readonly HashSet<string> GdiDecodable = Set(".jpg .jpeg .jfif .png .bmp .gif .tif .tiff");

        /// <summary>
        /// Expects the extension with its leading dot, as FileInfo.Extension gives it; an unknown
        /// or empty extension yields Other.
        /// </summary>
        public static FileKind KindOf(string ext)
        {
            if (Images.Contains(ext)) return FileKind.Image;
            if (Videos.Contains(ext)) return FileKind.Video;
            if (Docs.Contains(ext)) return FileKind.Document;
            if (Audio.Contains(ext)) return FileKind.Audio;
            if (Archives.Contains(ext)) return FileKind.Archive;
            if (Installers.Contains(ext)) return FileKind.Installer;
            return FileKind.Other;
        }

        public static string KindName(FileKind k)
        {
            switch (k)
            {
                case FileKind.Image: return L.T("תמונות");
                case FileKind.Video: return L.T("סרטונים");
                case FileKind.Document: return L.T("מסמכים");
                case FileKind.Audio: return L.T("מוזיקה והקלטות");
                case FileKind.Archive: return L.T("קבצים דחוסים");
                case FileKind.Installer: return L.T("קבצי התקנה");
                default: return L.T("אחר");
            }
        }

        /// <summary>
        /// Matches a four-digit year from 1990 to 2049, a month 01–12 and a day 01–31, with an
        /// optional '-', '_' or '.' between the parts.
        /// </summary>
        private static readonly Regex NameDate =
            new Regex(@"(19[9]\d|20[0-4]\d)[-_.]?(0[1-9]|1[0-2])[-_.]?(0[1-9]|[12]\d|3[01])", RegexOptions.Compiled);

        /// <summary>
        /// Identifies where a file came from by filename patterns and known folders.
        /// </summary>
        public static string OriginOf(string path, FileKind kind)
        {
            // Patterns are tested against the bare file name, while folder tests use the
            // lower-cased full path.
            var name = System.IO.Path.GetFileName(path);
            // The first matching rule wins, so a screenshot kept under a "\WhatsApp" folder is
            // classed as WhatsApp.
            var full = path.ToLowerInvariant();

            // --- messengers and apps ---
            if (Regex.IsMatch(name, @"WhatsApp|^IMG-\d{8}-WA|^VID-\d{8}-WA", RegexOptions.IgnoreCase) || full.Contains("\\whatsapp"))
                return Origins.WhatsApp;
            // "\\telegram" has no trailing backslash, so it also matches any folder whose name
            // only starts with "telegram".
            if (full.Contains("\\telegram") || Regex.IsMatch(name, @"^telegram|_telegram", RegexOptions.IgnoreCase))
                return Origins.Telegram;
            if (full.Contains("\\tiktok") || Regex.IsMatch(name, @"tiktok|^musically", RegexOptions.IgnoreCase))
                return Origins.TikTok;
            // The "_n." suffix rule matches, for example, "12345_67890_n.jpg" even outside an
            // Instagram folder.
            if (full.Contains("\\instagram") || Regex.IsMatch(name, @"^instagram|^IMG_\d+_\d+_n\.|_n\.(jpg|mp4)$", RegexOptions.IgnoreCase))
                return Origins.Instagram;
            if (full.Contains("\\messenger") || full.Contains("\\facebook") || Regex.IsMatch(name, @"^FB_IMG_|^received_\d+|^FB_VID", RegexOptions.IgnoreCase))
                return Origins.Facebook;

            // --- screenshots (every locale spells it differently) ---
            if (Regex.IsMatch(name,
                @"screenshot|screen shot|צילום מסך|captura de pantalla|capture d|bildschirmfoto|schermata|снимок экрана|スクリーンショット|屏幕截图|螢幕擷取|لقطة شاشة|스크린샷|ekran görüntüsü|zrzut ekranu|^Screenshot_",
                RegexOptions.IgnoreCase) || full.Contains("\\screenshots\\"))
                return Origins.Screenshot;

            // --- camera roll ---
            if (full.Contains("\\dcim\\") ||
                Regex.IsMatch(name, @"^(IMG|DSC|DSCN|PXL|MVIMG|VID)[_-]?\d|^\d{8}_\d{6}", RegexOptions.IgnoreCase))
                return Origins.Camera;

            // --- known folders ---
            if (full.Contains("\\downloads\\")) return Origins.Downloads;
            // Only reached when no app, screenshot, camera or Downloads rule matched; the
            // Downloads test needs "\downloads\" with a backslash after it, so the file must be
            // inside that folder.
            if (kind == FileKind.Document) return Origins.Documents;
            return Origins.Other;
        }
    }

    // ------------------------------------------------------------------ scan

    public class ScanProgress
    {
        /// <summary>
        /// A single instance is mutated and passed to every progress call, so a listener that keeps
        /// it sees later values.
        /// </summary>
        public int Files;
        public long Bytes;
        public string Current;
    }

    public static class Scanner
    {
        /// <summary>
        /// Matched against each sub-directory's bare name; entries from AppSettings may also be
        /// full paths.
        /// </summary>
        private static readonly string[] DefaultExcluded = { "AppData", "node_modules", "$RECYCLE.BIN", "System Volume Information", "PrivoRaQuarantine", "Tor Browser" };

        /// <summary>Walks the given roots and returns every indexable file passing <paramref name="filter"/>.</summary>
        public static List<FileEntry> Scan(IEnumerable<string> roots, Func<FileEntry, bool> filter, CancellationToken ct, Action<ScanProgress> progress)
        {
            var results = new List<FileEntry>();
            // Case-insensitive so that "appdata" and "AppData" are treated alike.
            var excluded = new HashSet<string>(DefaultExcluded, StringComparer.OrdinalIgnoreCase);
            foreach (var x in AppSettings.Current.ExcludedFolders) excluded.Add(x);

            // Guards against visiting one directory twice, for example when roots overlap.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var prog = new ScanProgress();
            var last = DateTime.MinValue;
            // Anything under the Windows directory is skipped, including a root that lies inside
            // it.
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            foreach (var root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

                // An explicit stack gives a depth-first walk without recursion, so deep trees
                // cannot overflow the call stack.
                var stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(root));

                while (stack.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var dir = stack.Pop();
                    // Checked on pop rather than on push, so a folder pushed twice is still
                    // handled once.
                    if (!seen.Add(dir.FullName)) continue;
                    if (!string.IsNullOrEmpty(win) && dir.FullName.StartsWith(win, StringComparison.OrdinalIgnoreCase)) continue;

                    try
                    {
                        foreach (var sub in dir.EnumerateDirectories())
                        {
                            // Sub-folders whose names start with a dot are never entered.
                            if (sub.Name.StartsWith(".")) continue;
                            if (excluded.Contains(sub.Name) || excluded.Contains(sub.FullName)) continue;
                            // Without this, a junction pointing back up the tree would be walked
                            // again under a new path.
                            if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;          // skip junctions/symlinks
                            if ((sub.Attributes & FileAttributes.System) != 0 && (sub.Attributes & FileAttributes.Hidden) != 0) continue;
                            stack.Push(sub);
                        }

                        foreach (var fi in dir.EnumerateFiles())
                        {
                            // Only files that are both hidden and system are skipped; a file that
                            // is merely hidden is still indexed.
                            if ((fi.Attributes & FileAttributes.Hidden) != 0 && (fi.Attributes & FileAttributes.System) != 0) continue;
                            if (fi.Name.EndsWith(CopyEngine.PartialSuffix, StringComparison.OrdinalIgnoreCase)) continue;
                            if (fi.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                            if (fi.Name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)) continue;

                            // Make returns null when reading the file's properties throws, and
                            // such files are left out.
                            var e = Make(fi);
                            if (e == null) continue;
                            if (filter != null && !filter(e)) continue;

                            results.Add(e);
                            prog.Files++;
                            prog.Bytes += e.Size;
                            // Throttled to at most one report per 200 ms, so large folders do not
                            // flood the listener.
                            if (progress != null && (DateTime.Now - last).TotalMilliseconds > 200)
                            {
                                last = DateTime.Now;
                                prog.Current = dir.FullName;
                                progress(prog);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                    catch (System.Security.SecurityException) { }
                }
            }

            // The final report always carries the complete totals, with an empty Current to mark
            // the end of the scan.
            if (progress != null) { prog.Current = ""; progress(prog); }
            return results;
        }

        /// <summary>
        /// Builds a FileEntry from a FileInfo; kind, origin, cloud state and a first best date are
        /// filled in before it returns.
        /// </summary>
        public static FileEntry Make(FileInfo fi)
        {
            try
            {
                var e = new FileEntry
                {
                    Path = fi.FullName,
                    Size = fi.Length,
                    Modified = fi.LastWriteTime,
                    Created = fi.CreationTime,
                    Ext = fi.Extension.ToLowerInvariant(),
                };
                e.Kind = FileTypes.KindOf(e.Ext);
                e.Origin = FileTypes.OriginOf(e.Path, e.Kind);
                // offline / recall-on-open / recall-on-data-access: the content lives only in the cloud
                e.CloudOnly = ((int)fi.Attributes & 0x441000) != 0;

                // pick the most credible date; a date in the name beats the file system times
                DateTime dn;
                // Without a date in the name, the earlier of the two file-system times is used. A
                // file created on copy after its last edit, for example, keeps its older modified
                // time.
                if (FileTypes.TryDateFromName(fi.Name, out dn)) { e.BestDate = dn; e.DateSource = L.T("לפי התאריך בשם הקובץ"); }
                else { e.BestDate = (e.Created < e.Modified) ? e.Created : e.Modified; e.DateSource = (e.Created < e.Modified) ? L.T("לפי תאריך היצירה של הקובץ (אין תאריך צילום)") : L.T("לפי תאריך השינוי של הקובץ (אין תאריך צילום)"); }
                return e;
            }
            catch { return null; }
        }
    }

    // ----------------------------------------------------------------- images

    public static class ImageAnalyzer
    {
        /// <summary>Runs EXIF + perceptual-hash analysis over a set of image entries on a small worker pool.</summary>
        public static void AnalyzeAll(IList<FileEntry> items, bool full, CancellationToken ct, Action<int, int> progress)
        {
            // Reuse what a previous session already computed for unchanged files before decoding anything.
            foreach (var c in items)
                if (c.Kind == FileKind.Image && !c.CacheChecked) AnalysisCache.Apply(c);

            // Only local, GDI-decodable images still missing the pass that was asked for are
            // queued. Cloud-only files are excluded, so no content download is triggered.
            var todo = items.Where(i => i.Kind == FileKind.Image && !i.CloudOnly &&
                                        FileTypes.GdiDecodable.Contains(i.Ext) &&
                                        (full ? !i.Analyzed : !i.ExifRead)).ToList();
            // With nothing to do, progress is still reported once as (0, 0) so a listener can
            // close.
            if (todo.Count == 0) { if (progress != null) progress(0, 0); return; }

            var q = new ConcurrentQueue<FileEntry>(todo);
            int done = 0;
            // A full pass uses up to two threads but leaves two cores free. With 8 cores that is
            // min(2, 6) = 2, and with 2 cores it is max(1, 0) = 1. The EXIF-only pass runs on a
            // single thread.
            int workers = full ? Math.Max(1, Math.Min(2, Environment.ProcessorCount - 2)) : 1;

            var threads = new List<Thread>();
            for (int w = 0; w < workers; w++)
            {
                var t = new Thread(() =>
                {
                    // EndBackground is called only if BeginBackground returned true, and the
                    // finally block makes sure it runs even when Analyze throws.
                    bool bg = Native.BeginBackground();
                    try
                    {
                        FileEntry e;
                        // Cancellation is checked before each file, so a worker stops after the
                        // file in progress instead of mid-file.
                        while (!ct.IsCancellationRequested && q.TryDequeue(out e))
                        {
                            Analyze(e, full);
                            AnalysisCache.Store(e);
                            int d = Interlocked.Increment(ref done);
                            // Raised from worker threads every tenth file and on the last one;
                            // listeners must marshal to the UI themselves.
                            if (progress != null && (d % 10 == 0 || d == todo.Count)) progress(d, todo.Count);
                        }
                    }
                    finally { if (bg) Native.EndBackground(); }
                });
                t.IsBackground = true;
                t.Priority = ThreadPriority.BelowNormal;
                // The threads are set to STA before Start, because the apartment state cannot be
                // changed once a thread is running.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                threads.Add(t);
            }
            foreach (var t in threads) t.Join();
            // Flush runs before the cancellation check, so results finished before a cancel are
            // kept in the cache.
            AnalysisCache.Flush();
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Runs the EXIF pass once per entry, then, when full is set, the pixel pass. Each part is
        /// skipped if its flag is already set.
        /// </summary>
        public static void Analyze(FileEntry e, bool full)
        {
            // Cloud-only entries are marked done without opening the file.
            if (e.CloudOnly) { e.ExifRead = true; if (full) e.Analyzed = true; return; }

            try
            {
                if (!e.ExifRead)
                {
                    using (var fs = new FileStream(e.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                    using (var img = Image.FromStream(fs, false, false))
                    {
                        e.Width = img.Width;
                        e.Height = img.Height;
                        var ids = img.PropertyIdList;
                        DateTime dt;

                        // Tries the standard EXIF DateTimeOriginal tag (0x9003), then
                        // DateTimeDigitized (0x9004); the first value that parses and passes the
                        // range check wins.
                        if ((ids.Contains(0x9003) && TryExifDate(img.GetPropertyItem(0x9003), out dt)) ||
                            (ids.Contains(0x9004) && TryExifDate(img.GetPropertyItem(0x9004), out dt)))
                        {
                            e.BestDate = dt;
                            e.HasExifDate = true;
                            e.DateSource = L.T("לפי תאריך הצילום השמור בתמונה (EXIF)");
                        }
                        // Standard EXIF GPSLatitude (0x0002) and GPSLongitude (0x0004); both must
                        // be present.
                        e.HasGps = ids.Contains(0x0002) && ids.Contains(0x0004);
                        if (ids.Contains(0x0110))
                        {
                            // Standard EXIF camera Model tag (0x0110); trailing NULs and spaces
                            // are trimmed, and a broken value is ignored.
                            try { e.Camera = Encoding.ASCII.GetString(img.GetPropertyItem(0x0110).Value).Trim('\0', ' '); } catch { }
                        }
                        // A file with no recognised origin but a camera model is reclassified as
                        // Camera.
                        if (e.Origin == Origins.Other && !string.IsNullOrEmpty(e.Camera)) e.Origin = Origins.Camera;
                    }
                    e.ExifRead = true;
                }

                if (!full || e.Analyzed) return;

                // A 256 px shell thumbnail is cheap to get, so most files never need a full decode here.
                Bitmap bmp = null;
                var quick = Native.ShellThumbnail(e.Path, 256);
                // A thumbnail whose long side is under 200 px is thrown away and the file is fully
                // decoded instead.
                if (quick != null && Math.Max(quick.Width, quick.Height) >= 200) bmp = quick;
                else if (quick != null) quick.Dispose();

                if (bmp == null)
                {
                    // Full decode, scaled down to at most 256 px on the long side.
                    using (var fs = new FileStream(e.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                    using (var img = Image.FromStream(fs, false, false))
                    {
                        const int target = 256;
                        // Scales down only, never up. For example, 4000×3000 gives s = 0.064 and a
                        // 256×192 bitmap.
                        double s = Math.Min(1.0, target / (double)Math.Max(img.Width, img.Height));
                        // The 9×8 floor keeps very small images at least as large as the grid
                        // DHash samples; a 4×4 image becomes 9×8.
                        int w = Math.Max(9, (int)(img.Width * s));
                        int h = Math.Max(8, (int)(img.Height * s));
                        bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.Bilinear;
                            g.DrawImage(img, 0, 0, w, h);
                        }
                    }
                }

                // The using block disposes the bitmap whether it came from the thumbnail or from
                // the decode.
                using (bmp)
                {
                    var gray = ToGray(bmp);
                    e.Brightness = Mean(gray);
                    e.Sharpness = LaplacianVariance(gray);
                    e.PHash = DHash(bmp);
                    e.HasPHash = true;
                }
            }
            catch { e.ExifRead = true; }
            if (full) e.Analyzed = true;
        }

        /// <summary>
        /// A value that does not parse is rejected, such as an all-zero date field.
        /// </summary>
        private static bool TryExifDate(System.Drawing.Imaging.PropertyItem p, out DateTime dt)
        {
            dt = DateTime.MinValue;
            try
            {
                var s = Encoding.ASCII.GetString(p.Value).Trim('\0', ' ');
                // EXIF format "yyyy:MM:dd HH:mm:ss"
                if (DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out dt))
                    return dt.Year >= 1990 && dt <= DateTime.Now.AddDays(2);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns luma indexed [x, y]. The 24bpp layout stores bytes as B, G, R, so 0.114 weights
        /// blue and 0.299 weights red.
        /// </summary>
        private static double[,] ToGray(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            var g = new double[w, h];
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = data.Stride;
                // Copies the whole locked buffer, including the padding that rounds each row up to
                // the stride, then reads each pixel with its stride offset.
                var row = new byte[stride * h];
                Marshal.Copy(data.Scan0, row, 0, row.Length);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * stride + x * 3;
                        g[x, y] = 0.114 * row[i] + 0.587 * row[i + 1] + 0.299 * row[i + 2];
                    }
            }
            finally { bmp.UnlockBits(data); }
            return g;
        }

        /// <summary>
        /// Average gray level from 0 to 255; an empty array gives 0 instead of dividing by zero.
        /// </summary>
        private static double Mean(double[,] g)
        {
            double s = 0; int n = 0;
            foreach (var v in g) { s += v; n++; }
            return n == 0 ? 0 : s / n;
        }

        /// <summary>
        /// Applies the 4-neighbour Laplacian to interior pixels and returns its variance. Strong
        /// edges raise it, so higher means sharper, and a flat image gives 0.
        /// </summary>
        private static double LaplacianVariance(double[,] g)
        {
            int w = g.GetLength(0), h = g.GetLength(1);
            double sum = 0, sumSq = 0; int n = 0;
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    double l = g[x - 1, y] + g[x + 1, y] + g[x, y - 1] + g[x, y + 1] - 4 * g[x, y];
                    sum += l; sumSq += l * l; n++;
                }
            // Images narrower or shorter than 3 pixels have no interior and return 0.
            if (n == 0) return 0;
            double mean = sum / n;
            // Variance computed as E[l²] − E[l]² in a single pass.
            return sumSq / n - mean * mean;
        }

        /// <summary>
        /// Difference hash: the source is shrunk to 9×8, and each of the 8 rows gives 8
        /// left-greater-than-right comparisons, 64 bits in all. The bit for (x, y) is y*8 + x.
        /// </summary>
        private static ulong DHash(Bitmap src)
        {
            using (var small = new Bitmap(9, 8, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(src, 0, 0, 9, 8);
                }
                var gray = ToGray(small);
                ulong hash = 0; int bit = 0;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        if (gray[x, y] > gray[x + 1, y]) hash |= (1UL << bit);
                        bit++;
                    }
                return hash;
            }
        }

        /// <summary>
        /// Counts differing bits by clearing the lowest set bit on each loop. For example, a ^ b =
        /// 1011 in binary takes 3 loops and returns 3.
        /// </summary>
        public static int Hamming(ulong a, ulong b)
        {
            ulong x = a ^ b; int c = 0;
            while (x != 0) { x &= x - 1; c++; }
            return c;
        }
    }

    // ------------------------------------------------------------------ hash

    public static class Hasher
    {
        /// <summary>
        /// The hash is read from the stream in one pass. FileShare.Read means opening fails while
        /// another process holds the file open for writing.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Looks first on the entry, then in the cache, and only then reads the file, storing the
        /// new digest for later runs. Cloud-only files throw IOException instead of being read.
        /// </summary>
        public static void EnsureSha(FileEntry e)
        {
            if (e.Sha256 != null) return;
            if (!e.CacheChecked) AnalysisCache.Apply(e);
            if (e.Sha256 != null) return;
            if (e.CloudOnly) throw new IOException(L.T("הקובץ נמצא רק בענן"));
            e.Sha256 = Sha256File(e.Path);
            AnalysisCache.Store(e);
        }
    }

    public class DupGroup
    {
        public string Title;
        public List<FileEntry> Items = new List<FileEntry>();
        /// <summary>
        /// Counts every item except the first as wasted, so which file is first matters. Three 5 MB
        /// copies give 10 MB, and a group of 0 or 1 items gives 0.
        /// </summary>
        public long Wasted { get { return Items.Count < 2 ? 0 : Items.Skip(1).Sum(i => i.Size); } }
    }
}
