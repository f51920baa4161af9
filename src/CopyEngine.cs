/*
 * Runs journaled copy and move operations and reverses them. PreCheck inspects a planned item list
 * without changing any source, Execute processes the journal's pending items one at a time, and
 * Undo walks back the items the journal records as done. Every copy goes through CopyVerified,
 * which writes to a side file carrying PartialSuffix, re-reads it to confirm its hash, and only
 * then renames it to the final name. Each outcome is written back to the journal with MarkDone or
 * MarkFailed; a rerun resumes from those marks, and Undo relies on the stored destination and
 * hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
namespace PrivoRa
{
    // Copy or move, verify copies by hashing the source at the destination, skip identical
    // content by hash, execution that can be undone, and a space check beforehand.
    public static class CopyEngine
    {
        public const string PartialSuffix = ".hsp-partial";

        /// <summary>
        /// Compares path roots case-insensitively, so "C:\a" and "c:\b" match. UNC roots never
        /// count as the same volume, so a network move is copied instead of renamed. Any path error
        /// yields false.
        /// </summary>
        public static bool SameVolume(string a, string b)
        {
            try
            {
                string ra = Path.GetPathRoot(Path.GetFullPath(a));
                string rb = Path.GetPathRoot(Path.GetFullPath(b));
                return string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase) && !ra.StartsWith(@"\\");
            }
            catch { return false; }
        }

        public static PreCheckReport PreCheck(IList<JournalItem> items, string destRoot, CancellationToken ct)
        {
            var rep = new PreCheckReport { DestRoot = destRoot, Count = items.Count, Bytes = items.Sum(i => i.Size) };
            long free, all;
            if (Native.FreeSpace(destRoot, out free, out all)) rep.Free = free;
            // Only reported when every item is a move, and only the first item's source is
            // compared with the destination root.
            rep.SameVolume = items.Count > 0 && items.All(i => i.Action == "move") && SameVolume(items[0].Source, destRoot);
            // Creates the destination and writes, then deletes, a uniquely named probe file; any
            // failure records DestWritable as false together with the exception message.
            try
            {
                Directory.CreateDirectory(destRoot);
                string probe = Path.Combine(destRoot, ".hsp-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception ex) { rep.DestWritable = false; rep.DestError = ex.Message; }

            foreach (var it in items)
            {
                ct.ThrowIfCancellationRequested();
                // Long paths are only listed; the item still goes through the remaining checks.
                if (Native.IsLongPath(it.Source) || Native.IsLongPath(it.Dest)) rep.LongPaths.Add(it.Source);
                if (!File.Exists(it.Source)) { rep.Missing.Add(it.Source); continue; }
                try
                {
                    // Opens and closes the source with read sharing. UnauthorizedAccessException
                    // lists it as access denied, and any other IOException lists it as locked.
                    using (var fs = new FileStream(it.Source, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                }
                catch (UnauthorizedAccessException) { rep.AccessDenied.Add(it.Source); }
                catch (IOException) { rep.Locked.Add(it.Source); }
                try
                {
                    // An existing destination with equal length and equal SHA-256 counts as
                    // already copied, anything else as a name conflict. Errors while comparing are
                    // swallowed and leave the item in neither list.
                    if (File.Exists(it.Dest))
                    {
                        var si = new FileInfo(it.Source); var di = new FileInfo(it.Dest);
                        if (si.Length == di.Length && Hasher.Sha256File(it.Source) == Hasher.Sha256File(it.Dest))
                            rep.SameContentAtDest.Add(it.Source);
                        else rep.NameConflicts.Add(it.Source);
                    }
                }
                catch { }
            }
            // Items sharing a destination, compared case-insensitively, keep the first as-is and
            // report each later one as a conflict.
            foreach (var g in items.GroupBy(i => i.Dest, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (var it in g.Skip(1)) rep.NameConflicts.Add(it.Source);
            return rep;
        }

        /// <summary>
        /// Inserts " (n)" before the extension, starting at 1, until the name is neither on disk
        /// nor in reserved. For example, "D:\x\a.txt" becomes "D:\x\a (1).txt", then "a (2).txt".
        /// It does not add the result to reserved; Execute does that itself.
        /// </summary>
        public static string UniquePath(string path, HashSet<string> reserved)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            string p = path; int n = 1;
            while (File.Exists(p) || (reserved != null && reserved.Contains(p))) { p = Path.Combine(dir, name + " (" + n + ")" + ext); n++; }
            return p;
        }

        // Copies src to dst while hashing; verifies by re-hashing the destination.
        public static string CopyVerified(string src, string dest, OpControl ctl, Action<long> onBytes)
        {
            // Creates the destination directory first, because the partial file is opened there
            // before anything else is written.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string partial = dest + PartialSuffix;
            string hash;
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var outFs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                var buf = new byte[1 << 20]; int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked before each 1 MiB block, so cancellation can stop a large file
                    // midway. Execute treats an OperationCanceledException from here as
                    // cancellation and deletes the partial file.
                    if (ctl != null) ctl.Checkpoint();
                    sha.TransformBlock(buf, 0, r, null, 0);
                    outFs.Write(buf, 0, r);
                    if (onBytes != null) onBytes(r);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Flushes through to disk before the file is re-read, so the verification reads
                // what was actually stored.
                outFs.Flush(true);
                hash = Hasher.Hex(sha.Hash);
            }
            // This second full read is the verification; a mismatch deletes the partial file and
            // throws, so nothing appears under the final name.
            string check = Hasher.Sha256File(partial);
            if (check != hash)
            {
                try { File.Delete(partial); } catch { }
                throw new IOException(L.T("בדיקת ההעתקה נכשלה: התוכן ביעד שונה מהמקור"));
            }
            var si = new FileInfo(src);
            // Timestamps are copied onto the partial file before the rename, so the final file
            // carries the source's creation and write times.
            File.SetCreationTimeUtc(partial, si.CreationTimeUtc);
            File.SetLastWriteTimeUtc(partial, si.LastWriteTimeUtc);
            // Only a verified file gets the final name; File.Move throws if dest already exists,
            // which is why Execute makes the target unique first. The returned hex hash is what
            // Undo later compares against.
            File.Move(partial, dest);
            return hash;
        }

        public static OpReport Execute(Journal j, OpControl ctl, Action<OpProgress> progress)
        {
            var rep = new OpReport { JournalPath = j.FilePath };
            // Only Pending items are taken, so after a cancel a rerun continues with the items
            // that were never marked.
            var items = j.Items.Where(i => i.Status == JournalStatus.Pending).ToList();
            var prog = new OpProgress { Total = items.Count, BytesTotal = items.Sum(i => i.Size) };
            var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var last = DateTime.MinValue;
            // Progress callbacks are throttled to one every 150 ms; the unthrottled call after the
            // loop guarantees the final state is delivered.
            Action report = () => { if (progress != null && (DateTime.Now - last).TotalMilliseconds > 150) { last = DateTime.Now; progress(prog); } };

            foreach (var it in items)
            {
                // Cancellation is checked before each item, so a stop here leaves the current item
                // untouched.
                try { ctl.Checkpoint(); }
                catch (OperationCanceledException) { rep.Cancelled = true; break; }
                prog.Current = Path.GetFileName(it.Source); report();
                string target = it.Dest;
                try
                {
                    if (!File.Exists(it.Source)) throw new FileNotFoundException(L.T("הקובץ לא נמצא במקור"));
                    // Idempotent: if the destination already holds the source (a previous run), skip.
                    if (File.Exists(target))
                    {
                        var si = new FileInfo(it.Source); var di = new FileInfo(target);
                        if (si.Length == di.Length)
                        {
                            string shash = Hasher.Sha256File(it.Source);
                            if (shash == Hasher.Sha256File(target)) { j.MarkDone(it, target, shash); rep.SkippedSame++; prog.Done++; prog.BytesDone += it.Size; continue; }
                        }
                    }
                    // A target that still exists holds different content, and a name already
                    // handed out in this run would collide. Either way the item gets a numbered
                    // name, and created reserves it for later items.
                    if (File.Exists(target) || created.Contains(target)) { target = UniquePath(target, created); rep.Renamed++; }
                    created.Add(target);

                    // A move is a plain rename only when both paths share a volume; every other
                    // case is copied and verified.
                    if (it.Action == "move" && SameVolume(it.Source, target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(it.Source, target);   // same volume: a rename, nothing is duplicated
                        j.MarkDone(it, target, null);
                        rep.Moved++; prog.BytesDone += it.Size;
                    }
                    else
                    {
                        // Bytes are counted as they stream, then reset to before plus the
                        // journaled size. For example, with 10 MB before, a 5 MB item and 6 MB
                        // actually read, the counter ends at 15 MB.
                        long before = prog.BytesDone;
                        string hash = CopyVerified(it.Source, target, ctl, n => { prog.BytesDone += n; report(); });
                        prog.BytesDone = before + it.Size;
                        j.MarkDone(it, target, hash);
                        rep.Copied++;
                    }
                    rep.Bytes += it.Size;
                }
                catch (OperationCanceledException) { rep.Cancelled = true; CleanupPartial(target); break; }
                catch (Exception ex)
                {
                    // A failure is recorded and the loop goes on with the next item; any partial
                    // file is removed.
                    j.MarkFailed(it, ex.Message); rep.Errors.Add(it.Source + "  ←  " + ex.Message); CleanupPartial(target);
                }
                prog.Done++; report();
            }
            // The journal is closed only when the run was not cancelled. A cancelled item is left
            // unmarked here, so a later run retries it.
            if (!rep.Cancelled) j.MarkFinished();
            if (progress != null) progress(prog);
            ActionLog.Write(j.TypeName, j.Title + ": " + rep.Summary(L.T("הועתקו")).Replace(Environment.NewLine, " | "));
            return rep;
        }

        private static void CleanupPartial(string dest)
        {
            try { if (dest != null && File.Exists(dest + PartialSuffix)) File.Delete(dest + PartialSuffix); } catch { }
        }

        // Undo: moved files go back, copies go to the Recycle Bin, quarantined files return.
        public static string Undo(Journal j)
        {
            int ok = 0, skip = 0, fail = 0;
            // Done items are processed in reverse, so the most recent actions are undone first.
            // Items of any other action, such as delete-recycle, fall through to the final else
            // and count as skipped.
            foreach (var it in j.Items.Where(i => i.Status == JournalStatus.Done).Reverse())
            {
                try
                {
                    if (it.Action == "move")
                    {
                        if (File.Exists(it.Source)) { skip++; continue; }   // something is already there
                        Directory.CreateDirectory(Path.GetDirectoryName(it.Source));
                        if (SameVolume(it.Dest, it.Source)) File.Move(it.Dest, it.Source);
                        // Across volumes the verified copy back completes the move only once the
                        // destination copy is gone.
                        else { CopyVerified(it.Dest, it.Source, null, null); File.Delete(it.Dest); }
                    }
                    else if (it.Action == "copy")
                    {
                        if (!File.Exists(it.Source) || !File.Exists(it.Dest)) { skip++; continue; }
                        if (it.Sha != null && Hasher.Sha256File(it.Dest) != it.Sha) { skip++; continue; }   // something changed since
                        SafeDelete.ToRecycleBin(it.Dest);                    // reversible, not really removed
                    }
                    else if (it.Action == "delete-quarantine")
                    {
                        if (File.Exists(it.Source)) { skip++; continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(it.Source));
                        // Quarantine folders sit on the same drive root as the source, so a plain
                        // move returns the file.
                        File.Move(it.Dest, it.Source);
                    }
                    else { skip++; continue; }
                    // Only fully reversed items are marked; an exception leaves the item Done and
                    // counts as a failure.
                    j.MarkUndone(it); ok++;
                }
                catch { fail++; }
            }
            // Skipped items do not block marking the whole journal undone; a single failure does.
            if (fail == 0) j.MarkUndoneAll();
            string msg = L.T("שוחזרו: ") + ok + L.T("   דולגו: ") + skip + L.T("   נכשלו: ") + fail;
            ActionLog.Write(L.T("שחזור פעולה"), j.Title + ": " + msg);
            return msg;
        }
    }
}
