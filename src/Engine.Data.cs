/*
 * Finds duplicate files and visually similar images, and keeps the program's small persistent
 * stores: an analysis cache, settings, a diagnostic log with a UI watchdog, an action log and a
 * backup catalog, plus size and date formatting. Exact narrows files by equal size before hashing
 * them, while Similar clusters images by perceptual-hash distance and date. Every store lives
 * under AppPaths.Data, which creates its folder on each read. The cache, catalog and logs append
 * tab-separated lines. The cache and the catalog load their file once into a static dictionary
 * under a lock, where a later line for a key replaces an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrivoRa
{
    /// <summary>
    /// Exact returns groups sorted by their Wasted value, largest first; Similar returns clusters
    /// sorted by item count, largest first.
    /// </summary>
    public static class Duplicates
    {
        /// Exact duplicates: same size → same SHA-256.
        public static List<DupGroup> Exact(IEnumerable<FileEntry> files, System.Threading.CancellationToken ct,
                                           Action<int, int> progress)
        {
            // Byte-identical files must share a size, so only sizes held by at least two files are
            // hashed, and empty and cloud-only files are skipped. Example: sizes 10, 10 and 20
            // leave one group of two files, so total is 2.
            var bySize = files.Where(f => f.Size > 0 && !f.CloudOnly).GroupBy(f => f.Size).Where(g => g.Count() > 1).ToList();
            int total = bySize.Sum(g => g.Count()), done = 0;
            var groups = new List<DupGroup>();
            foreach (var g in bySize)
            {
                // Keyed by SHA-256 within one size group only, since equal content already implies
                // equal size.
                var map = new Dictionary<string, List<FileEntry>>();
                foreach (var f in g)
                {
                    ct.ThrowIfCancellationRequested();
                    // A file whose hashing throws is left out of every group but still counts
                    // toward done, so progress can still reach total.
                    try
                    {
                        Hasher.EnsureSha(f);
                        if (!map.TryGetValue(f.Sha256, out var g2)) map[f.Sha256] = g2 = new List<FileEntry>();
                        g2.Add(f);
                    }
                    catch (Exception) { }
                    done++;
                    // Progress is reported every fifth file and once more after the loop with done
                    // equal to total, so a caller sees completion even when total is not a
                    // multiple of five.
                    if (progress != null && done % 5 == 0) progress(done, total);
                }
                foreach (var list in map.Values.Where(l => l.Count > 1))
                {
                    // Within a group the oldest Modified comes first, and a shorter path breaks
                    // ties.
                    var grp = new DupGroup { Items = list.OrderBy(x => x.Modified).ThenBy(x => x.Path.Length).ToList() };
                    groups.Add(grp);
                }
            }
            if (progress != null) progress(total, total);
            // Writes any analysis-cache lines still buffered, since Store writes to disk on its
            // own only once 200 lines have built up.
            AnalysisCache.Flush();
            return groups.OrderByDescending(x => x.Wasted).ToList();
        }

        /// Similar images: near pHash and near dates, joined transitively, only when the files differ.
        public static List<DupGroup> Similar(IList<FileEntry> images, int maxDistance)
        {
            var list = images.Where(i => i.HasPHash && i.PHash != 0 && i.PHash != ulong.MaxValue).ToList();
            int n = list.Count;
            // Union-find over indexes into list: parent[i] == i marks a root, so every image
            // starts as its own cluster.
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> find = null;
            // find walks up to the root and halves the path on the way, pointing each visited node
            // at its grandparent, which keeps lookups short inside the all-pairs loop below.
            find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                {
                    // A pair is joined only if both tests pass: the hashes differ in at most
                    // maxDistance bits and the best dates are no more than three days apart.
                    // Example: with maxDistance 6, hashes 5 bits apart taken two days apart are
                    // joined, but the same hashes eight days apart are not.
                    if (ImageAnalyzer.Hamming(list[a].PHash, list[b].PHash) > maxDistance) continue;
                    if (Math.Abs((list[a].BestDate - list[b].BestDate).TotalDays) > 3.0) continue;
                    int ra = find(a), rb = find(b);
                    // Joining is transitive: if A is near B and B is near C, all three share a
                    // root even when A and C fail the tests against each other.
                    if (ra != rb) parent[ra] = rb;
                }
            var clusters = new Dictionary<int, DupGroup>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                DupGroup grp;
                if (!clusters.TryGetValue(r, out grp)) clusters[r] = grp = new DupGroup();
                grp.Items.Add(list[i]);
            }
            var result = new List<DupGroup>();
            foreach (var grp in clusters.Values)
            {
                // A single image is not a match, and clusters of more than 40 images are dropped.
                if (grp.Items.Count < 2 || grp.Items.Count > 40) continue;
                // A group whose files all share one SHA-256 holds byte-identical copies, which
                // Exact reports instead, so it is skipped. If hashing throws, the group is treated
                // as differing and kept.
                bool identical = true;
                try
                {
                    foreach (var it in grp.Items) Hasher.EnsureSha(it);
                    identical = grp.Items.Select(x => x.Sha256).Distinct().Count() == 1;
                }
                catch (Exception) { identical = false; }
                if (identical) continue;
                // The sharpest image comes first, and the larger file breaks ties.
                grp.Items = grp.Items.OrderByDescending(x => x.Sharpness).ThenByDescending(x => x.Size).ToList();
                result.Add(grp);
            }
            return result.OrderByDescending(x => x.Items.Count).ToList();
        }
    }

    /// <summary>
    /// Holds per-file analysis results keyed by FileEntry.Key in a tab-separated file that is only
    /// ever appended to and is read into map once. A later line for a key replaces an earlier one,
    /// both in map and on the next load. Access to map and pending goes through Lock.
    /// </summary>
    public static class AnalysisCache
    {
        private static readonly object Lock = new object();
        private static readonly List<string> pending = new List<string>();
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Stays null until Load runs. Each value is the whole split line, so p[0] is the key and
        /// the fields follow Store's order.
        /// </summary>
        private static Dictionary<string, string[]> map;

        private static string FilePath { get { return Path.Combine(AppPaths.Data, "analysis-cache.tsv"); } }

        private static void Load()
        {
            // Both callers, Apply and Store, hold Lock here. A read failure leaves map holding the
            // lines read so far rather than null, so the file is not read again.
            if (map != null) return;
            map = new Dictionary<string, string[]>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadLines(FilePath, Encoding.UTF8))
                    {
                        var p = line.Split('\t');
                        if (p.Length >= 12) map[p[0]] = p; // the last thing this tool writes, so the line is complete
                    }
            }
            catch (Exception) { }
        }

        /// Marks the entry as checked and copies any cached metadata into it.
        public static void Apply(FileEntry e)
        {
            e.CacheChecked = true;
            string[] p;
            lock (Lock)
            {
                Load();
                if (!map.TryGetValue(e.Key, out p)) return;
            }
            try
            {
                // p[10] is the level written by Store: level 1 or more carries EXIF fields and
                // level 2 adds image analysis. Each block fills fields only when the entry has not
                // yet read them itself, so its own fresher values are kept.
                int level = int.Parse(p[10]);
                if (level >= 1 && !e.ExifRead)
                {
                    long t = long.Parse(p[1]);
                    // Ticks of 0 mean no EXIF date was stored, so the entry keeps its own date.
                    if (t > 0) { e.BestDate = new DateTime(t); e.HasExifDate = true; e.DateSource = L.T("לפי תאריך הצילום השמור בתמונה (EXIF)"); }
                    e.HasGps = p[2] == "1";
                    e.Camera = p[3].Length > 0 ? p[3] : null;
                    e.Width = int.Parse(p[4]); e.Height = int.Parse(p[5]);
                    if (e.Origin == Origins.Other && !string.IsNullOrEmpty(e.Camera)) e.Origin = Origins.Camera;
                    e.ExifRead = true;
                }
                if (level >= 2 && !e.Analyzed)
                {
                    // The hash is parsed back from the 16-digit hexadecimal text that Store writes
                    // with the x16 format.
                    if (p[6].Length > 0) { e.PHash = ulong.Parse(p[6], System.Globalization.NumberStyles.HexNumber, Inv); e.HasPHash = true; }
                    e.Sharpness = double.Parse(p[7], Inv);
                    e.Brightness = double.Parse(p[8], Inv);
                    e.Analyzed = true;
                }
                // The cached SHA is used only when the entry has none. A parse failure above stops
                // the copying partway and keeps the fields already set.
                if (p[9].Length > 0 && e.Sha256 == null) e.Sha256 = p[9];
            }
            catch (Exception) { }
        }

        public static void Store(FileEntry e)
        {
            // The level records how far the entry was processed. Example: an entry with EXIF read
            // but not analyzed stores level 1, so Apply later restores the EXIF fields but not the
            // pHash, sharpness or brightness.
            int level = e.Analyzed ? 2 : (e.ExifRead ? 1 : 0);
            // Twelve fields in the order Apply reads by index. Camera has its tabs and line breaks
            // replaced so that the line still splits into twelve fields. Doubles use the
            // round-trip format so Apply parses back the same value.
            string line = string.Join("\t", new[]
            {
                e.Key,
                e.HasExifDate ? e.BestDate.Ticks.ToString(Inv) : "0",
                e.HasGps ? "1" : "0",
                (e.Camera ?? "").Replace("\t", " ").Replace("\n", " ").Replace("\r", " "),
                e.Width.ToString(Inv), e.Height.ToString(Inv),
                e.HasPHash ? e.PHash.ToString("x16") : "",
                e.Sharpness.ToString("R", Inv), e.Brightness.ToString("R", Inv),
                e.Sha256 ?? "", level.ToString(Inv), "1"
            });
            // map is updated at once so Apply sees the result right away, while the file write is
            // batched: pending collects lines until there are 200, and then FlushLocked appends
            // them.
            lock (Lock) { Load(); map[e.Key] = line.Split('\t'); pending.Add(line); if (pending.Count >= 200) FlushLocked(); }
        }

        /// <summary>
        /// For callers that need the buffered lines on disk now, such as Exact when it finishes.
        /// </summary>
        public static void Flush() { lock (Lock) { FlushLocked(); } }

        /// <summary>
        /// Expects the caller to hold Lock.
        /// </summary>
        private static void FlushLocked()
        {
            if (pending.Count == 0) return;
            try { File.AppendAllLines(FilePath, pending, Encoding.UTF8); } catch (Exception) { }
            pending.Clear();
        }
    }

    public static class Fmt
    {
        /// <summary>
        /// Units are powers of 1024. TB and GB keep one decimal and smaller units none, written in
        /// the current culture's number format. Example: 2,684,354,560 bytes divided by 1073741824
        /// is 2.5, shown as 2.5 GB, while 1,572,864 bytes is 1.5 MB, shown in whole megabytes.
        /// </summary>
        public static string Size(double bytes)
        {
            if (bytes >= 1099511627776.0) return (bytes / 1099511627776.0).ToString("0.0") + " TB";
            if (bytes >= 1073741824.0) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1048576.0) return (bytes / 1048576.0).ToString("0") + " MB";
            if (bytes >= 1024.0) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes.ToString("0") + " B";
        }

        /// <summary>
        /// Day, month, then four-digit year, separated by dots.
        /// </summary>
        public static string Date(DateTime d) { return d.ToString("dd.MM.yyyy"); }
        public static string DateTime(DateTime d) { return d.ToString("dd.MM.yyyy HH:mm"); }
    }

    public static class AppPaths
    {
        /// The program's data folder. A folder left from an earlier name of the tool is moved here.
        public static string Data
        {
            get
            {
                // Each read checks the disk and creates the folder, so a path built from Data can
                // be written to without a separate existence check.
                string baseDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                string d = Path.Combine(baseDir, "ZalvoDor");
                // Moving is tried only when the current folder is missing. The first listed older
                // folder that exists is moved into place, and a move that throws is ignored so the
                // next one is tried. CreateDirectory then covers the case where none existed.
                if (!System.IO.Directory.Exists(d))
                {
                    // folders from earlier names of the tool
                    foreach (var old in new[] { "Tidyvault", "PrivoRaPro" })
                    {
                        string oldPath = Path.Combine(baseDir, old);
                        try { if (System.IO.Directory.Exists(oldPath)) { System.IO.Directory.Move(oldPath, d); break; } } catch { }
                    }
                }
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>
        /// Journals lives inside Data, while Reports sits in the user's Documents folder; both are
        /// created on each read.
        /// </summary>
        public static string Journals { get { string d = Path.Combine(Data, "journal"); System.IO.Directory.CreateDirectory(d); return d; } }
        public static string Reports { get { string d = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "ZalvoDor"); System.IO.Directory.CreateDirectory(d); return d; } }

        public static string UserHome { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile); } }
        public static string Downloads { get { return Path.Combine(UserHome, "Downloads"); } }

        public static List<string> DefaultSources()
        {
            var l = new List<string>
            {
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                Downloads,
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), // Documents
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic)
            };
            // Folders the platform reports as empty or that do not exist are dropped, and
            // duplicates are removed ignoring case, keeping the first occurrence in list order.
            return l.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// Settings are stored in %LOCALAPPDATA%\ZalvoDor\settings.ini.
    public class AppSettings
    {
        public string Language;           // null = not chosen yet
        public string LanguageOfferDeclined;
        public bool DarkMode;
        public bool LargeFont;
        public bool Notifications = true;
        /// <summary>
        /// Load resets this to 1000 when the stored value is zero or negative.
        /// </summary>
        public int DeleteLimit = 1000;
        public int TypeConfirmAbove = 50;
        public double BlurThreshold = 100;
        public double DarkThreshold = 45;
        public int OldYears = 5;
        public int SimilarDistance = 6;   // Hamming distance for "similar" images

        /// <summary>
        /// Stored on one line joined by '|'; empty pieces are dropped on load.
        /// </summary>
        public List<string> ExcludedFolders = new List<string>();
        public List<string> Sources = new List<string>();

        // backup
        public List<string> BackupSources = new List<string>();
        public string BackupDest = "";
        public bool BackupKeepVersions = true;
        public string BackupSchedule = "off";
        public string BackupTime = "21:00";   // HH:mm of the scheduled backup
        public string CleanupReminder = "off";
        /// <summary>
        /// Stored as ticks, so the default MinValue is written as 0.
        /// </summary>
        public DateTime LastBackup = DateTime.MinValue;
        public string LastBackupResult = "";

        // favorites are kept in their own file
        public HashSet<string> Favorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string FilePath { get { return Path.Combine(AppPaths.Data, "settings.ini"); } }
        private static string FavPath { get { return Path.Combine(AppPaths.Data, "favorites.txt"); } }

        /// <summary>
        /// Reads key=value lines. The key is trimmed but the value is kept as it is, lines without
        /// '=' or starting with it are skipped, unknown keys are ignored, and a later line for the
        /// same key wins.
        /// </summary>
        private static AppSettings Load()
        {
            var s = new AppSettings();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i <= 0) continue;
                        string k = line.Substring(0, i).Trim();
                        string v = line.Substring(i + 1);
                        switch (k)
                        {
                            case "Language": s.Language = v.Length > 0 ? v : null; break;
                            case "LanguageOfferDeclined": s.LanguageOfferDeclined = v; break;
                            case "DarkMode": s.DarkMode = v == "1"; break;
                            case "LargeFont": s.LargeFont = v == "1"; break;
                            case "Notifications": s.Notifications = v == "1"; break;
                            // TryParse writes 0 into the field when the text is not a number, so a
                            // bad DeleteLimit becomes 0 and is reset to 1000 below, while the
                            // other integer fields keep that 0. Integers parse in the current
                            // culture, doubles in the invariant culture that Save writes.
                            case "DeleteLimit": int.TryParse(v, out s.DeleteLimit); break;
                            case "TypeConfirmAbove": int.TryParse(v, out s.TypeConfirmAbove); break;
                            case "BlurThreshold": double.TryParse(v, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out s.BlurThreshold); break;
                            case "DarkThreshold": double.TryParse(v, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out s.DarkThreshold); break;
                            case "OldYears": int.TryParse(v, out s.OldYears); break;
                            case "SimilarDistance": int.TryParse(v, out s.SimilarDistance); break;
                            case "ExcludedFolders": s.ExcludedFolders = SplitList(v); break;
                            case "Sources": s.Sources = SplitList(v); break;
                            case "BackupSources": s.BackupSources = SplitList(v); break;
                            case "BackupDest": s.BackupDest = v; break;
                            case "BackupKeepVersions": s.BackupKeepVersions = v == "1"; break;
                            case "BackupSchedule": s.BackupSchedule = v; break;
                            case "BackupTime": s.BackupTime = v; break;
                            case "CleanupReminder": s.CleanupReminder = v; break;
                            case "LastBackup": { long t; if (long.TryParse(v, out t)) s.LastBackup = new DateTime(t); } break;
                            case "LastBackupResult": s.LastBackupResult = v; break;
                        }
                    }
                }
                // Favorites come from their own file, one per line with blank lines skipped, into
                // a set that ignores case.
                if (File.Exists(FavPath))
                    foreach (var l in File.ReadAllLines(FavPath, Encoding.UTF8))
                        if (l.Length > 0) s.Favorites.Add(l);
            }
            catch (Exception) { }
            // These fallbacks also run after a read failure, so an empty or unreadable file still
            // yields the default source folders.
            if (s.Sources.Count == 0) s.Sources = AppPaths.DefaultSources();
            if (s.BackupSources.Count == 0) s.BackupSources = AppPaths.DefaultSources();
            if (s.DeleteLimit <= 0) s.DeleteLimit = 1000;
            return s;
        }

        private static List<string> SplitList(string v) { return v.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

        /// <summary>
        /// Writes every field in the form Load parses, with booleans as 1 or 0 and LastBackup as
        /// ticks. Unlike Load, this method catches no errors, so they reach the caller. Both files
        /// are rewritten whole as UTF-8 with a byte order mark.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            Func<bool, string> b = x => x ? "1" : "0";
            sb.AppendLine("Language=" + (Language ?? ""));
            sb.AppendLine("LanguageOfferDeclined=" + (LanguageOfferDeclined ?? ""));
            sb.AppendLine("DarkMode=" + b(DarkMode));
            sb.AppendLine("LargeFont=" + b(LargeFont));
            sb.AppendLine("Notifications=" + b(Notifications));
            sb.AppendLine("DeleteLimit=" + DeleteLimit);
            sb.AppendLine("TypeConfirmAbove=" + TypeConfirmAbove);
            sb.AppendLine("BlurThreshold=" + BlurThreshold.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("DarkThreshold=" + DarkThreshold.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("OldYears=" + OldYears);
            sb.AppendLine("SimilarDistance=" + SimilarDistance);
            sb.AppendLine("ExcludedFolders=" + string.Join("|", ExcludedFolders));
            sb.AppendLine("Sources=" + string.Join("|", Sources));
            sb.AppendLine("BackupSources=" + string.Join("|", BackupSources));
            sb.AppendLine("BackupDest=" + BackupDest);
            sb.AppendLine("BackupKeepVersions=" + b(BackupKeepVersions));
            sb.AppendLine("BackupSchedule=" + BackupSchedule);
            sb.AppendLine("BackupTime=" + BackupTime);
            sb.AppendLine("CleanupReminder=" + CleanupReminder);
            sb.AppendLine("LastBackup=" + LastBackup.Ticks);
            // A line break would end the value and turn the rest into a separate line on load, so
            // breaks become spaces.
            sb.AppendLine("LastBackupResult=" + (LastBackupResult ?? "").Replace("\r", " ").Replace("\n", " "));
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(true));
            File.WriteAllLines(FavPath, Favorites.ToArray(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Loaded once, when the class is first used; changes reach the disk only through Save.
        /// </summary>
        public static AppSettings Current = Load();
    }

    /// Writes what the program is doing to %LOCALAPPDATA%\ZalvoDor\debug.log — for the next time the window stops responding.
    public static class AppDiag
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Ticks of the last time the UI thread ran the watchdog's callback. The watchdog thread
        /// and the UI thread share it, so it is read and written through Interlocked.
        /// </summary>
        private static long lastPong = DateTime.Now.Ticks;
        private static string stage = "start";

        public static string FilePath { get { return Path.Combine(AppPaths.Data, "debug.log"); } }

        public static string Stage
        {
            get { return stage; }
            // Each stage change is also logged, so the log shows the last stage reached before a
            // stall.
            set { stage = value; Write("stage: " + value); }
        }

        public static void Write(string message)
        {
            try
            {
                lock (Lock)
                {
                    var fi = new FileInfo(FilePath);
                    // Once the log passes 2 MB it is deleted and starts over, which keeps its size
                    // near that limit.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) File.Delete(FilePath);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }

        /// Checks the window from a background thread every two seconds, and writes when it has gone quiet for more than five.
        public static void StartWatchdog(System.Windows.Forms.Control ui)
        {
            // Each loop posts a callback that stamps lastPong on the UI thread, sleeps two
            // seconds, then measures the time since the last stamp. A busy UI thread cannot run
            // the callback, so the gap grows. Example: if the UI thread stalls just after a stamp,
            // the checks at 2 and 4 seconds stay quiet and the check at about 6 seconds logs a
            // warning.
            var t = new System.Threading.Thread(() =>
            {
                bool frozen = false; DateTime frozenSince = DateTime.MinValue;
                while (!ui.IsDisposed)
                {
                    try { ui.BeginInvoke((Action)(() => System.Threading.Interlocked.Exchange(ref lastPong, DateTime.Now.Ticks))); }
                    catch { break; }
                    System.Threading.Thread.Sleep(2000);
                    double silent = (DateTime.Now - new DateTime(System.Threading.Interlocked.Read(ref lastPong))).TotalSeconds;
                    // frozen makes each stall log one warning and one recovery line instead of one
                    // line every two seconds. frozenSince is set back to the time of the last
                    // stamp.
                    if (silent > 5 && !frozen)
                    {
                        frozen = true; frozenSince = DateTime.Now.AddSeconds(-silent);
                        long mem = 0; try { mem = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; } catch { }
                        Write("WARNING window not responding for " + silent.ToString("0") + " s. stage: " + Stage + " · memory: " + Fmt.Size(mem));
                    }
                    else if (silent <= 5 && frozen)
                    {
                        frozen = false;
                        Write("window responding again after " + (DateTime.Now - frozenSince).TotalSeconds.ToString("0") + " s. stage: " + Stage);
                    }
                }
            });
            // Because the thread runs in the background, it does not keep the process alive after
            // the window closes.
            t.IsBackground = true; t.Start();
        }
    }

    /// A record of actions, one line each, kept without limit.
    public static class ActionLog
    {
        private static readonly object Lock = new object();
        public static string FilePath { get { return Path.Combine(AppPaths.Data, "actions.log"); } }

        /// <summary>
        /// Each line holds the time, the category and the message, separated by tabs. Line breaks
        /// in the message become spaces so that each entry stays on one line.
        /// </summary>
        public static void Write(string category, string message)
        {
            try
            {
                lock (Lock)
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + category + "\t" + message.Replace("\n", " ") + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// Entries from the last ones back, with their date.
        public static List<string[]> Read(int max)
        {
            // Reads the whole file and walks it from the end, so the list is newest first and
            // stops at max entries. Lines with fewer than three fields are skipped, and a max of
            // zero or less gives an empty list.
            var list = new List<string[]>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                var lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                for (int i = lines.Length - 1; i >= 0 && list.Count < max; i--)
                {
                    var p = lines[i].Split('\t');
                    if (p.Length >= 3) list.Add(p);
                }
            }
            catch (Exception) { }
            return list;
        }
    }

    /// What has been backed up, by the source file's key.
    public static class Catalog
    {
        private static readonly object Lock = new object();
        private static Dictionary<string, string[]> entries; // source key -> sha, backup path, ticks

        private static string FilePath { get { return Path.Combine(AppPaths.Data, "backup-catalog.tsv"); } }

        /// <summary>
        /// A later line for the same key replaces an earlier one, so the dictionary holds each
        /// key's most recent backup; lines with fewer than four fields are skipped.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (entries != null) return;
            entries = new Dictionary<string, string[]>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        var p = line.Split('\t');
                        if (p.Length >= 4) entries[p[0]] = new[] { p[1], p[2], p[3] };
                    }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates memory and appends a line under the same lock. If the append fails, the record
        /// is kept only in memory for the rest of the run.
        /// </summary>
        public static void Record(FileEntry src, string sha, string dest)
        {
            lock (Lock)
            {
                EnsureLoaded();
                string k = src.Key;
                entries[k] = new[] { sha, dest, DateTime.UtcNow.Ticks.ToString() };
                try { File.AppendAllText(FilePath, k + "\t" + sha + "\t" + dest + "\t" + DateTime.UtcNow.Ticks + Environment.NewLine, Encoding.UTF8); }
                catch (Exception) { }
            }
        }

        public static bool IsBackedUp(FileEntry e)
        {
            lock (Lock)
            {
                EnsureLoaded();
                string[] v;
                if (!entries.TryGetValue(e.Key, out v)) return false;
                // A key counts as backed up only while its recorded backup file still exists.
                try { return File.Exists(v[1]); } catch (Exception) { return false; }
            }
        }

        public static string BackupPathOf(FileEntry e)
        {
            lock (Lock)
            {
                EnsureLoaded();
                string[] v;
                return entries.TryGetValue(e.Key, out v) ? v[1] : null;
            }
        }

        /// <summary>
        /// Counts distinct source keys, not lines in the file.
        /// </summary>
        public static int Count { get { lock (Lock) { EnsureLoaded(); return entries.Count; } } }
    }
}
