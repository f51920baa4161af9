/*
 * Removes files without deleting them for good: paths on a fixed local drive go to the Recycle
 * Bin, and everything else is moved into a timestamped quarantine folder on its own drive. Run
 * plans one journal item per path and creates the journal before touching any file. It then
 * processes the items in order, marking each one done or failed. CopyEngine.Undo later moves
 * quarantined files back and skips recycled ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;
namespace PrivoRa
{
    // Deletes into the Recycle Bin (reversible) when possible, otherwise into a
    // reversible quarantine area. Never a permanent delete.
    public static class SafeDelete
    {
        public static void ToRecycleBin(string path)
        {
            // OnlyErrorDialogs lets the shell show its own error dialog; the call still throws on
            // failure, which Run records per item.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        /// <summary>
        /// True only for a non-UNC root on a fixed drive. Removable, network and unresolvable paths
        /// return false and go to quarantine.
        /// </summary>
        public static bool HasRecycleBin(string path)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (root.StartsWith(@"\\")) return false;
                var di = new DriveInfo(root);
                return di.DriveType == DriveType.Fixed;
            }
            catch { return false; }
        }

        public static string Run(IList<string> paths, string title, OpControl ctl, Action<OpProgress> progress)
        {
            var items = new List<JournalItem>();
            // One stamp per call, so all files quarantined by the same run share a single folder.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            foreach (var p in paths)
            {
                // An unreadable size is recorded as 0 and does not stop the delete.
                long sz = 0; try { sz = new FileInfo(p).Length; } catch { }
                if (HasRecycleBin(p))
                    items.Add(new JournalItem { Source = p, Dest = "RECYCLE", Action = "delete-recycle", Size = sz });
                else
                {
                    string root = Path.GetPathRoot(Path.GetFullPath(p));
                    // The path below the drive root is kept, so "D:\a\b.txt" becomes
                    // "D:\PrivoRaQuarantine\<stamp>\a\b.txt" and undo can return it to its place.
                    string rel = p.Substring(root.Length).TrimStart('\\', '/');
                    items.Add(new JournalItem { Source = p, Dest = Path.Combine(root, "PrivoRaQuarantine", stamp, rel), Action = "delete-quarantine", Size = sz });
                }
            }
            var journal = Journal.Create("delete", title, items);
            var prog = new OpProgress { Total = items.Count };
            int done = 0, fail = 0;
            foreach (var it in items)
            {
                // Cancelling just ends the loop; the remaining items stay unprocessed and the
                // journal is still marked finished below.
                if (ctl != null) { try { ctl.Checkpoint(); } catch (OperationCanceledException) { break; } }
                prog.Current = Path.GetFileName(it.Source);
                try
                {
                    if (it.Action == "delete-recycle") ToRecycleBin(it.Source);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(it.Dest)); File.Move(it.Source, it.Dest); }
                    // Recycled items are recorded with the placeholder destination "RECYCLE".
                    journal.MarkDone(it, it.Dest, null);
                    done++;
                }
                catch (Exception ex) { journal.MarkFailed(it, ex.Message); fail++; }
                prog.Done++;
                if (progress != null) progress(prog);
            }
            journal.MarkFinished();
            string msg = L.T("הועברו לסל המיחזור / להסגר: ") + done + L.T("   נכשלו: ") + fail;
            ActionLog.Write(L.T("מחיקה"), title + ": " + msg);
            return msg;
        }
    }
}
