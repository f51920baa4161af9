/*
 * Keeps an incremental mirror backup of chosen source folders, restores from it and spot-checks it
 * against the originals. It also lists ready disks under timeouts, gathers cleanup candidates and
 * deletes them, and finds local cloud sync folders. Run maps each scanned file to a label-prefixed
 * relative path under "current". It skips files whose size and time still match, optionally moves
 * replaced copies into a per-run "versions" folder, copies with CopyEngine.CopyVerified, and
 * records hashes in Catalog. Restore and RestoreTest depend on the sources.tsv label map that Run
 * writes. Cloud.Detect calls Drives.Ready, and both keep a 30-second cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Microsoft.VisualBasic.FileIO;

namespace PrivoRa
{
    // ── גיבוי ושחזור – גיבוי מצטבר, עם הגרסאות הקודמות של קבצים שהשתנו ──
    public static class BackupEngine
    {
        /// <summary>
        /// Every backup lives under &lt;dest&gt;\PrivoRaBackup\&lt;machine name&gt;, so several
        /// machines can share one destination without mixing their files.
        /// </summary>
        public static string Root(string dest) { return System.IO.Path.Combine(dest, "PrivoRaBackup", Environment.MachineName); }

        /// <summary>
        /// Compares in UTC with a 2-second tolerance for coarse timestamp storage. It also accepts
        /// an offset of one hour ±2 s, so a daylight-saving shift does not make an unchanged file
        /// look new. Example: 10:00:00 vs 11:00:01 gives d = 3601 and |3601 − 3600| = 1, so true;
        /// 10:00:00 vs 10:00:05 gives 5, so false.
        /// </summary>
        public static bool SameTime(DateTime a, DateTime b)
        {
            double d = Math.Abs((a.ToUniversalTime() - b.ToUniversalTime()).TotalSeconds);
            return d <= 2 || Math.Abs(d - 3600) <= 2;   // DST
        }

        // שמות תיקיות – תוויות ייחודיות לכל מקור
        public static Dictionary<string, string> Labels(IList<string> sources)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in sources)
            {
                // Example: "C:\Data\Docs\" trims to "C:\Data\Docs" and yields "Docs". A drive root
                // like "D:\" trims to "D:", which has no file name, so the next line strips it to
                // "D".
                string name = System.IO.Path.GetFileName(s.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(name)) name = s.Replace(":", "").Replace("\\", "");
                string label = name; int n = 2;
                // Labels must be unique ignoring case, because each one becomes a folder under
                // "current". Example: sources ending in "Docs", "docs" and "Docs" get "Docs",
                // "docs (2)" and "Docs (3)".
                while (!used.Add(label)) { label = name + " (" + n + ")"; n++; }
                // Keyed by the source string exactly as given, which is how Run later looks up
                // labels[src].
                map[s] = label;
            }
            return map;
        }

        public static BackupResult Run(IList<string> sources, string dest, bool keepVersions, OpControl ctl, Action<OpProgress> progress)
        {
            var res = new BackupResult();
            AppDiag.Stage = "backup to " + dest;
            string root = Root(dest), cur = System.IO.Path.Combine(root, "current");
            // Named by this run's start time. The folder is only created when a replaced file is
            // first moved into it, so a run that replaces nothing leaves no version folder.
            string ver = System.IO.Path.Combine(root, "versions", DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
            Directory.CreateDirectory(cur);
            var labels = Labels(sources);
            // Each line is "label<TAB>original path", written with a BOM and rewritten every run.
            // ReadSources turns it back into the label map used by Restore and RestoreTest.
            File.WriteAllLines(System.IO.Path.Combine(root, "sources.tsv"), labels.Select(kv => kv.Value + "\t" + kv.Key).ToArray(), new UTF8Encoding(true));

            // קבצי חלקי העתקה יתומים (נפילה באמצע) – מנקים לפני שסופרים
            try { foreach (string pt in Directory.EnumerateFiles(cur, "*" + CopyEngine.PartialSuffix, System.IO.SearchOption.AllDirectories)) File.Delete(pt); } catch { }

            // Reports once before scanning, because the scan itself can take a long time before
            // any totals exist.
            var prog = new OpProgress { Current = L.T("סורק קבצים...") };
            if (progress != null) progress(prog);

            var work = new List<KeyValuePair<FileEntry, string>>();
            foreach (string src in sources)
            {
                // Each source is scanned on its own so every returned path is known to lie under
                // that src, which the relative-path cut below relies on.
                var files = Scanner.Scan(new[] { src }, null, ctl.Cts.Token, null);
                foreach (FileEntry fe in files)
                {
                    // Skips files inside the backup root; this matters when the destination lies
                    // inside one of the sources.
                    if (fe.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;  // לא מגבים את הגיבוי עצמו
                    if (fe.CloudOnly) { res.SkippedCloud++; continue; }
                    // Example: src "C:\Data\" trims to "C:\Data" (7 chars), so file
                    // "C:\Data\a\b.txt" gives "\a\b.txt", then "a\b.txt", stored as
                    // "Data\a\b.txt".
                    string rel = fe.Path.Substring(src.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
                    work.Add(new KeyValuePair<FileEntry, string>(fe, System.IO.Path.Combine(labels[src], rel)));
                }
            }
            // Totals are fixed before any copying so the progress bar has its full denominator
            // from the first report.
            prog.Total = work.Count; prog.BytesTotal = work.Sum(f => f.Key.Size);
            // MinValue makes the first throttled report below fire on the first file.
            DateTime repTime = DateTime.MinValue;

            foreach (var item in work)
            {
                // Checkpoint throws OperationCanceledException on cancel; the loop ends, but the
                // report, settings and log below are still written for the partial run.
                try { ctl.Checkpoint(); } catch (OperationCanceledException) { res.Cancelled = true; break; }
                FileEntry fe = item.Key; string dst = System.IO.Path.Combine(cur, item.Value);
                prog.Current = fe.Name;
                try
                {
                    var di = new FileInfo(dst);
                    // A file counts as unchanged only when the copy in "current" has the same
                    // length and a write time matching the source's Modified under SameTime.
                    if (di.Exists && di.Length == fe.Size && SameTime(di.LastWriteTimeUtc, fe.Modified))
                    {
                        // Counted as unchanged whether or not the catalog step below succeeds.
                        res.Unchanged++;
                        // קובץ שכבר בגיבוי אך לא רשום בקטלוג: מאמתים מול המקור ורושמים
                        if (!Catalog.IsBackedUp(fe) && fe.Size < 200L << 20)
                        {
                            // Reached only for files under 200L << 20 = 209,715,200 bytes; larger
                            // uncatalogued files are left unrecorded rather than hashed twice.
                            string sha = Hasher.Sha256File(fe.Path);
                            // Recorded only when both hashes match; a mismatching copy stays out
                            // of the catalog and is not recopied here.
                            if (sha == Hasher.Sha256File(dst)) Catalog.Record(fe, sha, dst);
                        }
                    }
                    else
                    {
                        // Captured before the old copy is moved or deleted, because it later
                        // decides between Updated and New.
                        bool existed = di.Exists;
                        if (existed && keepVersions)
                        {
                            // Mirrors the same label-relative path under this run's version
                            // folder, e.g. versions\<run stamp>\Data\a\b.txt.
                            string arch = System.IO.Path.Combine(ver, item.Value);
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arch));
                            // Moving the old copy out frees the destination name for the new copy.
                            // Without keepVersions the old copy is simply deleted instead.
                            File.Move(dst, arch);
                            res.Versioned++;
                        }
                        else if (existed) File.Delete(dst);
                        long live = prog.BytesDone;
                        string hash;
                        // The copy callback adds bytes while the file streams so the bar moves;
                        // the counter is then reset so the full size is added only once, after
                        // the file, whether the copy succeeded or threw.
                        try { hash = CopyEngine.CopyVerified(fe.Path, dst, ctl, n => { prog.BytesDone += n; }); }
                        finally { prog.BytesDone = live; }   // הגודל המלא נוסף אחרי הקובץ
                        // Reached only after CopyVerified returned a hash; a failed copy skips the
                        // catalog and the New/Updated/Bytes counters and lands in Errors instead.
                        Catalog.Record(fe, hash, dst);
                        if (existed) res.Updated++; else res.New++;
                        res.Bytes += fe.Size;
                    }
                }
                catch (OperationCanceledException) { res.Cancelled = true; break; }
                catch (Exception ex) { res.Errors.Add(fe.Path + "  ←  " + ex.Message); }
                // Runs for copied, unchanged and failed files alike, but not after a cancel break.
                // Done therefore equals Total only for a run that was not cancelled.
                prog.Done++; prog.BytesDone += fe.Size;
                // Throttles reports to at most one per 150 ms; the unconditional call after the
                // loop makes sure the final state is shown.
                if (progress != null && (DateTime.Now - repTime).TotalMilliseconds > 150) { repTime = DateTime.Now; progress(prog); }
            }
            if (progress != null) progress(prog);

            // דוח מצב הגיבוי
            string rdir = System.IO.Path.Combine(root, "reports"); Directory.CreateDirectory(rdir);
            // Stamped with the end time of the run, so it usually differs from the version
            // folder's start-time stamp.
            res.ReportPath = System.IO.Path.Combine(rdir, "backup-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
            var rep = new StringBuilder();
            rep.AppendLine(L.T("דוח גיבוי - ") + Fmt.DateTime(DateTime.Now)); rep.AppendLine(L.T("יעד: ") + root);
            rep.AppendLine(res.Summary());
            if (res.Errors.Count > 0) { rep.AppendLine(L.T("שגיאות:")); foreach (string e in res.Errors) rep.AppendLine(e); }
            File.WriteAllText(res.ReportPath, rep.ToString(), new UTF8Encoding(true));

            // Last-backup settings are updated after every run, including cancelled runs and runs
            // with errors.
            var s = AppSettings.Current; s.LastBackup = DateTime.Now;
            // Status text is stopped, succeeded, or the error count, followed by the number of new
            // plus updated files and the backup root.
            s.LastBackupResult = (res.Cancelled ? L.T("נעצר") : res.Errors.Count == 0 ? L.T("הצליח ונבדק") : L.T("הסתיים עם ") + res.Errors.Count + L.T(" שגיאות"))
                + " | " + (res.New + res.Updated) + L.T(" קבצים גובו | ") + root;
            s.Save();
            // The multi-line summary is flattened to one line for the action log.
            ActionLog.Write(L.T("גיבוי"), res.Summary().Replace(Environment.NewLine, " | "));
            return res;
        }

        // שחזור – היעדים מהתיקייה הזו (sources.tsv), או תיקייה שבחרה המשתמשת
        public static OpReport Restore(string backupRoot, IList<string> labels, string targetOverride, OpControl ctl, Action<OpProgress> progress)
        {
            // Label-to-original-path map from sources.tsv; empty if the file is missing.
            var map = ReadSources(backupRoot); var items = new List<JournalItem>();
            string cur = System.IO.Path.Combine(backupRoot, "current");
            foreach (string lb in labels)
            {
                string src = System.IO.Path.Combine(cur, lb);
                // Labels with no folder under "current" are silently skipped.
                if (!Directory.Exists(src)) continue;
                // With an override, each label gets its own subfolder under it. Otherwise files go
                // back to the original source path, and labels absent from sources.tsv are
                // skipped.
                string target = targetOverride != null ? System.IO.Path.Combine(targetOverride, lb)
                    : (map.ContainsKey(lb) ? map[lb] : null);
                if (target == null) continue;
                foreach (string f in Directory.EnumerateFiles(src, "*", System.IO.SearchOption.AllDirectories))
                {
                    // Leftover partial-copy files from an interrupted backup are never restored.
                    if (f.EndsWith(CopyEngine.PartialSuffix)) continue;
                    string rel = f.Substring(src.Length).TrimStart('\\', '/');
                    string dst = System.IO.Path.Combine(target, rel);
                    // An unreadable backup file keeps size 0 and is still queued; the copy step
                    // reports any failure.
                    long size = 0; try { size = new FileInfo(f).Length; } catch { }
                    if (File.Exists(dst))
                    {
                        var di = new FileInfo(dst);
                        // An identical file already at the target is skipped. A differing one is
                        // never overwritten; instead the restored copy gets a localized suffix
                        // before the extension, e.g. "a.txt" becomes "a<suffix>.txt".
                        if (di.Length == size && SameTime(di.LastWriteTimeUtc, new FileInfo(f).LastWriteTimeUtc)) continue;
                        dst = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dst), System.IO.Path.GetFileNameWithoutExtension(dst) + L.T(" (משוחזר)") + System.IO.Path.GetExtension(dst));
                    }
                    items.Add(new JournalItem { Source = f, Dest = dst, Action = "copy", Size = size });
                }
            }
            // Nothing is copied here: the items become a journal that CopyEngine.Execute runs and
            // reports on, using the caller's control and progress.
            var j = Journal.Create("restore", L.T("שחזור מגיבוי ") + backupRoot, items);
            return CopyEngine.Execute(j, ctl, progress);
        }

        /// <summary>
        /// Lines without exactly one tab are ignored, and a repeated label keeps its last line.
        /// </summary>
        public static Dictionary<string, string> ReadSources(string backupRoot)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string f = System.IO.Path.Combine(backupRoot, "sources.tsv");
            if (File.Exists(f))
                foreach (string l in File.ReadAllLines(f, Encoding.UTF8)) { var p = l.Split('\t'); if (p.Length == 2) map[p[0]] = p[1]; }
            return map;
        }

        // בדיקת שחזור: דוגמים קבצים מהגיבוי ומשווים למקור - זהים, או שהמקור נמחק/השתנה מאז (גם זה בסדר)
        public static string RestoreTest(string backupRoot, int sample)
        {
            string cur = System.IO.Path.Combine(backupRoot, "current");
            if (!Directory.Exists(cur)) return L.T("לא נמצא גיבוי בתיקייה הזו.");
            var map = ReadSources(backupRoot);
            // Partial-copy files are excluded before sampling so they never count as unreadable or
            // gone.
            var all = Directory.EnumerateFiles(cur, "*", System.IO.SearchOption.AllDirectories).Where(f => !f.EndsWith(CopyEngine.PartialSuffix)).ToList();
            if (all.Count == 0) return L.T("הגיבוי ריק.");
            var rnd = new Random();
            int ok = 0, gone = 0, changed = 0, bad = 0;
            // Shuffles by random sort keys and takes the first sample files; a sample larger than
            // the backup checks every file.
            foreach (string f in all.OrderBy(x => rnd.Next()).Take(sample))
            {
                try
                {
                    // Hashing the backup file first means any read failure counts it as
                    // unreadable, before the original is touched.
                    string h = Hasher.Sha256File(f);
                    string rel = f.Substring(cur.Length).TrimStart('\\', '/');
                    int k = rel.IndexOfAny(new[] { '\\', '/' });
                    // The first path segment under "current" is the source label, as written by
                    // Run.
                    string lb = k > 0 ? rel.Substring(0, k) : rel;
                    // A file sitting directly in "current" (no separator, k ≤ 0) or with an
                    // unknown label has no original and is counted as gone.
                    string orig = map.ContainsKey(lb) && k > 0 ? System.IO.Path.Combine(map[lb], rel.Substring(k + 1)) : null;
                    // Contents are compared only when the original still exists with a matching
                    // write time. Otherwise the source changed or vanished, which still counts as
                    // a readable backup.
                    if (orig != null && File.Exists(orig) && SameTime(new FileInfo(orig).LastWriteTimeUtc, new FileInfo(f).LastWriteTimeUtc))
                    {
                        // Same time but a different hash is the one content mismatch this check
                        // reports.
                        if (Hasher.Sha256File(orig) == h) ok++; else changed++;
                    }
                    else gone++;
                }
                catch { bad++; }
            }
            // Math.Min reports how many files were actually checked when the backup holds fewer
            // than the sample.
            string msg = L.T("בדיקת שחזור על ") + Math.Min(sample, all.Count) + L.T(" קבצים אקראיים:\n")
                + L.T("✓ זהים למקור: ") + ok + "\n"
                + L.T("✓ קריאים (המקור השתנה או נמחק מהמחשב): ") + gone + "\n"
                + (changed > 0 ? L.T("✗ שונים מהמקור למרות אותו תאריך: ") + changed + "\n" : "")
                + (bad > 0 ? L.T("✗ לא ניתנים לקריאה: ") + bad + "\n" : "");
            ActionLog.Write(L.T("בדיקת שחזור"), msg.Replace("\n", " | "));
            return msg;
        }
    }

    public class CloudInfo
    {
        public string Name, Folder, DownloadUrl;
        /// <summary>
        /// Evaluated on each access, so it reflects whether the folder exists right now.
        /// </summary>
        public bool Installed { get { return !string.IsNullOrEmpty(Folder) && Directory.Exists(Folder); } }
    }

    // ── דיסקים – עלול להיתקע על רשת לא זמינה, אז הבדיקה רצה עם הגבלת זמן ──
    public static class Drives
    {
        /// <summary>
        /// Serializes cache reads and refreshes, so concurrent callers never enumerate drives at
        /// the same time.
        /// </summary>
        static readonly object Lock = new object();
        static List<DriveInfo> cache; static DateTime cacheTime;
        public static List<DriveInfo> Ready(bool refresh = false)
        {
            lock (Lock)
            {
                // Within 30 seconds the same list instance is returned; callers share it.
                if (!refresh && cache != null && (DateTime.Now - cacheTime).TotalSeconds < 30) return cache;
                var list = new List<DriveInfo>();
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.CDRom) continue;
                    // IsReady and TotalSize can block on an unreachable network drive, so they run
                    // on a separate task.
                    var dd = d; var t = Task.Factory.StartNew(() => { try { return dd.IsReady && dd.TotalSize > 0; } catch { return false; } });
                    // Drives that do not answer within 1.5 s, or that throw, are left out. Each
                    // unresponsive drive can add up to 1.5 s while the lock is held.
                    try { if (t.Wait(1500) && t.Result) list.Add(d); } catch { }
                }
                cache = list; cacheTime = DateTime.Now;
                return list;
            }
        }

        // Directory.Exists בלי להיתקע על כונן רשת או על דיסק שלא זמין - מריצים עם הגבלת זמן, ואם היא עוברת מוותרים
        public static bool ExistsQuick(string path, int ms = 2000)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A timeout returns false, so an existing but slow path reads as missing; the
            // background check keeps running after the wait gives up.
            var t = Task.Factory.StartNew(() => { try { return Directory.Exists(path); } catch { return false; } });
            try { return t.Wait(ms) && t.Result; } catch { return false; }
        }
    }

    // ── Cleanup: free up disk space in one place, with a safe preview ─────
    public class CleanupCategory
    {
        public string Name, Description;
        /// <summary>
        /// Sum of file lengths at analysis time; it is not refreshed if files change before
        /// cleaning.
        /// </summary>
        public long Bytes;
        public List<string> Files = new List<string>();
        public bool Permanent;          // permanent deletion (no Recycle Bin)
        public bool IsRecycleBin;       // the Empty Recycle Bin action itself
        /// <summary>
        /// Analyze sets it for the temp and browser cache categories only.
        /// </summary>
        public bool DefaultChecked;
    }

    public static class Cleanup
    {
        /// <summary>
        /// Walks depth-first with an explicit stack instead of recursion. An error in one folder or
        /// file is swallowed, and the walk goes on with the rest. A null filter accepts every file.
        /// </summary>
        static void AddDir(CleanupCategory c, string dir, Func<FileInfo, bool> filter)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            var stack = new Stack<string>(); stack.Push(dir);
            while (stack.Count > 0)
            {
                string cur = stack.Pop();
                try
                {
                    foreach (string d in Directory.EnumerateDirectories(cur)) stack.Push(d);
                    foreach (string f in Directory.EnumerateFiles(cur))
                    {
                        try
                        {
                            var fi = new FileInfo(f);
                            if (filter != null && !filter(fi)) continue;   // filter decides recent vs old
                            c.Files.Add(f); c.Bytes += fi.Length;
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        public static List<CleanupCategory> Analyze(IList<FileEntry> scanned)
        {
            var cats = new List<CleanupCategory>();
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // 1. Unused temp files (Windows + apps) - only ones not used recently
            var temp = new CleanupCategory { Name = L.T("קבצים זמניים"), Description = L.T("קבצים זמניים של Windows ושל תוכנות, ישנים מיום"), Permanent = true, DefaultChecked = true };
            // Only files last written more than one day ago are taken, so temp files in current
            // use are left alone.
            AddDir(temp, System.IO.Path.GetTempPath(), fi => fi.LastWriteTime < DateTime.Now.AddDays(-1));
            AddDir(temp, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), fi => fi.LastWriteTime < DateTime.Now.AddDays(-1));
            cats.Add(temp);

            // 2. Browser cache - fully regenerates when a page is revisited
            var web = new CleanupCategory { Name = L.T("מטמון דפדפנים"), Description = L.T("Chrome, Edge, Brave, Firefox (לא נוגע בסיסמאות, היסטוריה או מועדפים)"), Permanent = true, DefaultChecked = true };
            // Every subfolder of each user-data root is treated as a profile; missing cache
            // subfolders are ignored by AddDir.
            foreach (string rel in new[] { "Google\\Chrome\\User Data", "Microsoft\\Edge\\User Data", "BraveSoftware\\Brave-Browser\\User Data" })
            {
                string ud = System.IO.Path.Combine(lad, rel); if (!Directory.Exists(ud)) continue;
                try
                {
                    foreach (string prof in Directory.GetDirectories(ud))
                        foreach (string sub in new[] { "Cache\\Cache_Data", "Code Cache", "GPUCache" })
                            AddDir(web, System.IO.Path.Combine(prof, sub), null);
                }
                catch { }
            }
            // The remaining browser keeps its cache in each profile's cache2 folder.
            string ff = System.IO.Path.Combine(lad, "Mozilla\\Firefox\\Profiles");
            if (Directory.Exists(ff))
                try { foreach (string prof in Directory.GetDirectories(ff)) AddDir(web, System.IO.Path.Combine(prof, "cache2"), null); } catch { }
            cats.Add(web);

            // 3. Old installers left in Downloads (>30 days)
            var inst = new CleanupCategory { Name = L.T("קבצי התקנה ישנים"), Description = L.T("קבצי exe/msi בתיקיית ההורדות שהורדו לפני יותר מ-30 יום"), DefaultChecked = false };
            // Takes installer extensions in Downloads whose last write is over 30 days old.
            AddDir(inst, AppPaths.Downloads, fi => FileTypes.Installers.Contains(fi.Extension) && fi.LastWriteTime < DateTime.Now.AddDays(-30));
            cats.Add(inst);

            // 4. Old screenshots (>6 months)
            var shots = new CleanupCategory { Name = L.T("צילומי מסך ישנים"), Description = L.T("צילומי מסך מלפני יותר מחצי שנה"), DefaultChecked = false };
            // Built from the earlier scan rather than a disk walk; with no scan the category stays
            // empty.
            if (scanned != null)
                foreach (FileEntry fe in scanned.Where(x => x.Kind == FileKind.Image && x.IsScreenshot && x.BestDate < DateTime.Now.AddMonths(-6)))
                { shots.Files.Add(fe.Path); shots.Bytes += fe.Size; }
            cats.Add(shots);

            // 5. Recycle bin
            long recCount; var rec = new CleanupCategory { Name = L.T("סל המיחזור"), Description = L.T("ריקון סל המיחזור. אחרי זה אי אפשר לשחזר!"), Permanent = true, IsRecycleBin = true };
            // Files stays empty for this category; only its size comes from the native query.
            rec.Bytes = Native.RecycleBinSize(out recCount);
            cats.Add(rec);
            return cats;
        }

        // Frees only what the user checked - permanent categories are deleted directly, the rest goes through SafeDelete
        public static string Clean(IList<CleanupCategory> cats, IntPtr owner, OpControl ctl, Action<OpProgress> progress)
        {
            // freed counts only bytes from direct deletions and the emptied recycle bin; the
            // reversible batch reports its own result text.
            long freed = 0; int n = 0, skipped = 0;
            var reversible = new List<string>();
            foreach (var c in cats)
            {
                if (c.IsRecycleBin) continue; // handled separately below
                // Clean acts on every category it is given, so the caller must pass only the
                // checked ones. Non-permanent files are gathered for one SafeDelete batch.
                if (!c.Permanent) { reversible.AddRange(c.Files); continue; }
                foreach (string f in c.Files)
                {
                    // Length is read before deleting so freed counts only files actually removed;
                    // any failure counts as skipped.
                    try { long sz = new FileInfo(f).Length; File.Delete(f); freed += sz; n++; }
                    catch { skipped++; }
                }
            }
            string extra = "";
            if (reversible.Count > 0) extra = "\n" + SafeDelete.Run(reversible, L.T("עוד זיכרון"), ctl, progress);
            if (cats.Any(c => c.IsRecycleBin))
            {
                long recCount;
                // Size is measured before emptying and added only when the native empty call
                // reports success.
                long recBefore = Native.RecycleBinSize(out recCount);
                if (Native.EmptyRecycleBin(owner)) { freed += recBefore; extra += L.T("\nסל המיחזור רוקן."); }
            }
            string result = L.T("נמחקו ") + n + L.T(" קבצים זמניים (") + Fmt.Size(freed) + L.T("). דולגו ") + skipped + L.T(" קבצים שבשימוש.") + extra;
            ActionLog.Write(L.T("עוד זיכרון"), result.Replace("\n", " | "));
            return result;
        }
    }

    // ── השוואת תיקיות ─────────────────────────────────────────
    public class CompareResult
    {
        public int Same;
        public List<string> OnlyA = new List<string>();
        public List<string> OnlyB = new List<string>();
        public List<string> Different = new List<string>();
    }

    // ── זיהוי שירותי ענן מותקנים ─────────────────────────────────────────
    public static class Cloud
    {
        static List<CloudInfo> cache; static DateTime cacheTime;
        public static List<CloudInfo> Detect(bool refresh = false)
        {
            // Within 30 seconds the cached list is returned unless refresh is set.
            if (!refresh && cache != null && (DateTime.Now - cacheTime).TotalSeconds < 30) return cache;
            cache = DetectNow(); cacheTime = DateTime.Now; return cache;
        }

        static List<CloudInfo> DetectNow()
        {
            // Always returns four entries in a fixed order. Folder may be null for any of them,
            // and CloudInfo.Installed tells the caller which were found.
            var list = new List<CloudInfo>();
            string home = AppPaths.UserHome;
            var od = new CloudInfo { Name = "OneDrive", DownloadUrl = "https://www.microsoft.com/microsoft-365/onedrive/download" };
            // The consumer-account variable wins over the generic one; the home-folder default is
            // used only when neither is set.
            od.Folder = Environment.GetEnvironmentVariable("OneDriveConsumer") ?? Environment.GetEnvironmentVariable("OneDrive");
            if (string.IsNullOrEmpty(od.Folder) && Directory.Exists(System.IO.Path.Combine(home, "OneDrive"))) od.Folder = System.IO.Path.Combine(home, "OneDrive");
            list.Add(od);

            // Google Drive - תיקיית My Drive בתוך הדיסק הווירטואלי
            var gd = new CloudInfo { Name = "Google Drive", DownloadUrl = "https://www.google.com/drive/download/" };
            // Looks for the virtual drive's root folder in both its English and localized names,
            // stopping at the first hit. Going through Drives.Ready keeps unresponsive drives from
            // hanging the search.
            foreach (DriveInfo d in Drives.Ready())
            {
                try
                {
                    string p1 = System.IO.Path.Combine(d.RootDirectory.FullName, "My Drive"), p2 = System.IO.Path.Combine(d.RootDirectory.FullName, "האחסון שלי");
                    if (Directory.Exists(p1)) { gd.Folder = p1; break; }
                    if (Directory.Exists(p2)) { gd.Folder = p2; break; }
                }
                catch { }
            }
            if (gd.Folder == null && Directory.Exists(System.IO.Path.Combine(home, "Google Drive"))) gd.Folder = System.IO.Path.Combine(home, "Google Drive");
            list.Add(gd);

            var db = new CloudInfo { Name = "Dropbox", DownloadUrl = "https://www.dropbox.com/install" };
            foreach (string ip in new[] { System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json"),
                                          System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json") })
            {
                try
                {
                    if (!File.Exists(ip)) continue;
                    // Reads the first "path" value from info.json, checking the roaming copy
                    // before the local one.
                    var m = Regex.Match(File.ReadAllText(ip), "\"path\"\\s*:\\s*\"([^\"]+)\"");
                    // Undoes JSON's doubled backslashes, e.g. "C:\\Users\\x\\Box" becomes
                    // "C:\Users\x\Box".
                    if (m.Success) { db.Folder = m.Groups[1].Value.Replace("\\\\", "\\"); break; }
                }
                catch { }
            }
            if (db.Folder == null && Directory.Exists(System.IO.Path.Combine(home, "Dropbox"))) db.Folder = System.IO.Path.Combine(home, "Dropbox");
            list.Add(db);

            var ic = new CloudInfo { Name = "iCloud", DownloadUrl = "https://apps.microsoft.com/detail/9PKTQ5699M62" };
            // Found only through the default home folder; no other location is checked.
            if (Directory.Exists(System.IO.Path.Combine(home, "iCloudDrive"))) ic.Folder = System.IO.Path.Combine(home, "iCloudDrive");
            list.Add(ic);
            return list;
        }
    }
}
