/*
 * Checks that SafeDelete.Run removes files and records each one in a finished delete journal. Also
 * checks that CopyEngine.Undo restores a quarantined file from a journal built by hand.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrivoRa.Tests
{
    public class SafeDeleteTests
    {
        [Fact]
        public void EveryDeletedFileIsJournalled()
        {
            string dir = Temp.Dir();
            var paths = new List<string> { Temp.Write(dir, "a.tmp", "a"), Temp.Write(dir, "b.tmp", "bb") };

            string msg = SafeDelete.Run(paths, "test delete " + dir, new OpControl(), null);

            // The returned message is expected to contain the count, here 2.
            Assert.Contains(": 2", msg);
            Assert.All(paths, p => Assert.False(File.Exists(p)));
            var j = Journal.All().Single(x => x.Title == "test delete " + dir);
            Assert.Equal("delete", j.Type);
            Assert.True(j.Finished);
            // Done items must list the source paths in the same order they were passed in.
            Assert.Equal(paths, j.Items.Where(i => i.Status == JournalStatus.Done).Select(i => i.Source));
        }

        [Fact]
        public void AQuarantinedFileComesBackByUndo()
        {
            // The quarantine is where SafeDelete sends files from drives without a recycle bin.
            string dir = Temp.Dir(), file = Temp.Write(dir, Path.Combine("docs", "a.txt"), "keep me");
            string q = Path.Combine(dir, "PrivoRaQuarantine", "stamp", "docs", "a.txt");
            var j = Journal.Create("delete", "test quarantine", new List<JournalItem> { new JournalItem { Source = file, Dest = q, Action = "delete-quarantine", Size = 7 } });
            Directory.CreateDirectory(Path.GetDirectoryName(q));
            File.Move(file, q);
            // The directory creation, File.Move and MarkDone do by hand what a quarantine delete
            // does. Undo then finds a done item whose Dest holds the file.
            j.MarkDone(j.Items[0], q, null);

            CopyEngine.Undo(j);

            Assert.Equal("keep me", File.ReadAllText(file));
            Assert.False(File.Exists(q));
            Assert.Equal(JournalStatus.Undone, Journal.All().Single(x => x.FilePath == j.FilePath).Items[0].Status);
        }
    }
}
