/*
 * Tests CopyEngine on real temporary folders. Each test builds JournalItem entries with Plan and
 * wraps them in a journal with Journal.Create. It then runs Execute or PreCheck and checks the
 * files on disk and the journal as reread through Journal.All. Undo is given the reread journal in
 * one test and the original object in another, so the tests expect both to work. Resume is tested
 * by passing a cancelled run's reread journal back into Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrivoRa.Tests
{
    public class CopyTests
    {
        /// <summary>
        /// Makes one item per name, going from src into a "2024" subfolder of dest under the same
        /// name. Size is read from the source file, so every name must already exist under src. For
        /// example, a 3-byte src/a.jpg becomes Dest dest/2024/a.jpg with Size 3.
        /// </summary>
        static List<JournalItem> Plan(string src, string dest, string action, params string[] names)
        {
            return names.Select(n => new JournalItem { Source = Path.Combine(src, n), Dest = Path.Combine(dest, "2024", n), Action = action, Size = new FileInfo(Path.Combine(src, n)).Length }).ToList();
        }

        [Fact]
        public void CopyIsVerifiedJournalledAndUndone()
        {
            string src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.jpg", "aaa"); Temp.Write(src, "b.jpg", "bbbb");
            var j = Journal.Create("copy", "test copy", Plan(src, dest, "copy", "a.jpg", "b.jpg"));

            var rep = CopyEngine.Execute(j, new OpControl(), null);

            Assert.Equal(2, rep.Copied);
            Assert.Equal("bbbb", File.ReadAllText(Path.Combine(dest, "2024", "b.jpg")));
            // Journal.All rereads the saved journals, so finding this one by FilePath checks what
            // was persisted rather than the in-memory object.
            var read = Journal.All().Single(x => x.FilePath == j.FilePath);
            Assert.True(read.Finished);
            Assert.Equal(2, read.CountDone);
            // Each item's Sha must equal the SHA-256 of its source file, so the run is expected to
            // hash and record every copied file.
            Assert.All(read.Items, i => Assert.Equal(Hasher.Sha256File(i.Source), i.Sha));

            CopyEngine.Undo(read);

            Assert.False(File.Exists(Path.Combine(dest, "2024", "a.jpg")));
            Assert.True(File.Exists(Path.Combine(src, "a.jpg")));
            // The undo state is read from a fresh reread, so Undo must save it as well as act on
            // the files.
            Assert.True(Journal.All().Single(x => x.FilePath == j.FilePath).UndoneAll);
        }

        [Fact]
        public void MoveOnTheSameDriveIsUndoneBackToItsPlace()
        {
            string src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.jpg", "aaa");
            var j = Journal.Create("organize", "test move", Plan(src, dest, "move", "a.jpg"));

            // Both folders come from Temp.Dir under the same temp path. The move is counted in
            // Moved, and the source file must be gone afterwards.
            var rep = CopyEngine.Execute(j, new OpControl(), null);

            Assert.Equal(1, rep.Moved);
            Assert.False(File.Exists(Path.Combine(src, "a.jpg")));
            CopyEngine.Undo(j);
            Assert.Equal("aaa", File.ReadAllText(Path.Combine(src, "a.jpg")));
            Assert.False(File.Exists(Path.Combine(dest, "2024", "a.jpg")));
        }

        [Fact]
        public void ACancelledRunResumesOnlyItsPendingItems()
        {
            string src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.jpg", "aaa"); Temp.Write(src, "b.jpg", "bbb"); Temp.Write(src, "c.jpg", "ccc");
            // a.jpg is already at its destination, so it is done without a checkpoint; the cancel from the
            // first progress report then stops the run before b.jpg.
            Temp.Write(dest, Path.Combine("2024", "a.jpg"), "aaa");
            var j = Journal.Create("copy", "test resume", Plan(src, dest, "copy", "a.jpg", "b.jpg", "c.jpg"));
            var ctl = new OpControl();

            var first = CopyEngine.Execute(j, ctl, p => ctl.Cts.Cancel());

            Assert.True(first.Cancelled);
            Assert.Equal(1, first.SkippedSame);
            var read = Journal.All().Single(x => x.FilePath == j.FilePath);
            Assert.False(read.Finished);
            // Of three items, a.jpg counted as SkippedSame and done, which leaves b.jpg and c.jpg
            // pending: 3 - 1 = 2.
            Assert.Equal(2, read.CountPending);

            // The resumed run starts from the reread journal with a fresh OpControl. It copies
            // only the two pending items and does not revisit a.jpg, so its SkippedSame is 0.
            var second = CopyEngine.Execute(read, new OpControl(), null);

            Assert.Equal(2, second.Copied);
            Assert.Equal(0, second.SkippedSame);
            Assert.True(File.Exists(Path.Combine(dest, "2024", "c.jpg")));
        }

        [Fact]
        public void AnOccupiedNameGetsANumberAndNothingIsOverwritten()
        {
            string src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.jpg", "new");
            Temp.Write(dest, Path.Combine("2024", "a.jpg"), "older file");
            var j = Journal.Create("copy", "test rename", Plan(src, dest, "copy", "a.jpg"));

            var rep = CopyEngine.Execute(j, new OpControl(), null);

            // The destination name is held by different content, so the copy goes to "a (1).jpg"
            // and the existing file keeps its text.
            Assert.Equal(1, rep.Renamed);
            Assert.Equal("older file", File.ReadAllText(Path.Combine(dest, "2024", "a.jpg")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "2024", "a (1).jpg")));
        }

        [Fact]
        public void PreCheckInformsOfConflictsAndBlocksOnlyWhatCannotRun()
        {
            string src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.jpg", "same"); Temp.Write(src, "b.jpg", "mine");
            Temp.Write(dest, Path.Combine("2024", "a.jpg"), "same");
            Temp.Write(dest, Path.Combine("2024", "b.jpg"), "theirs");
            var items = Plan(src, dest, "copy", "a.jpg", "b.jpg");
            // gone.jpg is never written and gets no Size. It is expected to be listed under
            // Missing.
            items.Add(new JournalItem { Source = Path.Combine(src, "gone.jpg"), Dest = Path.Combine(dest, "gone.jpg"), Action = "copy" });

            var rep = CopyEngine.PreCheck(items, dest, System.Threading.CancellationToken.None);

            Assert.Equal(new[] { items[0].Source }, rep.SameContentAtDest);
            Assert.Equal(new[] { items[1].Source }, rep.NameConflicts);
            Assert.Equal(new[] { items[2].Source }, rep.Missing);
            Assert.True(rep.DestWritable);
            // Same-content files, name conflicts and missing sources are only reported, so CanRun
            // stays true.
            Assert.True(rep.CanRun);
            // With 100 bytes to copy and 10 free, the run is blocked. With SameVolume set, the
            // free-space limit is expected not to apply.
            Assert.False(new PreCheckReport { Count = 1, Bytes = 100, Free = 10 }.CanRun);
            Assert.True(new PreCheckReport { Count = 1, Bytes = 100, Free = 10, SameVolume = true }.CanRun);
        }
    }
}
