using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PrivoRa.Tests
{
    public class BackupTests
    {
        [Fact]
        public void BackupRerunVersionTestAndRestoreElsewhere()
        {
            string src = Temp.Dir(), dest = Temp.Dir(), label = Path.GetFileName(src);
            string a = Temp.Write(src, "a.txt", "one");
            Temp.Write(src, Path.Combine("sub", "b.txt"), "two");

            var r = BackupEngine.Run(new[] { src }, dest, true, new OpControl(), null);
            string root = BackupEngine.Root(dest);
            Assert.Equal(2, r.New);
            Assert.Empty(r.Errors);
            Assert.Equal("two", File.ReadAllText(Path.Combine(root, "current", label, "sub", "b.txt")));
            Assert.True(File.Exists(r.ReportPath));

            var again = BackupEngine.Run(new[] { src }, dest, true, new OpControl(), null);
            Assert.Equal(2, again.Unchanged);
            Assert.Equal(0, again.New + again.Updated);

            File.WriteAllText(a, "changed, and longer");
            var changed = BackupEngine.Run(new[] { src }, dest, true, new OpControl(), null);
            Assert.Equal(1, changed.Updated);
            Assert.Equal(1, changed.Versioned);
            var old = Directory.GetFiles(Path.Combine(root, "versions"), "a.txt", SearchOption.AllDirectories).Single();
            Assert.Equal("one", File.ReadAllText(old));

            Assert.Contains(L.T("✓ זהים למקור: ") + 2, BackupEngine.RestoreTest(root, 30));

            string other = Temp.Dir();
            var rep = BackupEngine.Restore(root, new[] { label }, other, new OpControl(), null);
            Assert.Equal(2, rep.Copied);
            Assert.Equal("changed, and longer", File.ReadAllText(Path.Combine(other, label, "a.txt")));
        }

        [Fact]
        public void RestoreToOriginalKeepsAChangedFileAndSkipsTheSameOne()
        {
            string src = Temp.Dir(), dest = Temp.Dir(), label = Path.GetFileName(src);
            string a = Temp.Write(src, "a.txt", "backed up");
            Temp.Write(src, "same.txt", "same");
            BackupEngine.Run(new[] { src }, dest, false, new OpControl(), null);
            File.WriteAllText(a, "edited after the backup");

            var rep = BackupEngine.Restore(BackupEngine.Root(dest), new[] { label }, null, new OpControl(), null);

            Assert.Equal(1, rep.Copied);
            Assert.Equal("edited after the backup", File.ReadAllText(a));
            Assert.Equal("backed up", File.ReadAllText(Path.Combine(src, "a" + L.T(" (משוחזר)") + ".txt")));
        }

        [Fact]
        public void ARestoreGoesToOneDestinationOnly()
        {
            bool original = true, other = true;
            Pages.Run(() =>
            {
                using (var page = new BackupPage())
                {
                    RadioButton toOriginal = Pages.Get<RadioButton>(page, "toOriginal"), toOther = Pages.Get<RadioButton>(page, "toOther");
                    toOther.Checked = true; original = toOriginal.Checked;
                    toOriginal.Checked = true; other = toOther.Checked;
                }
            });

            Assert.False(original);
            Assert.False(other);
        }

        [Fact]
        public void RestoreTestWithoutBackupSaysSo()
        {
            Assert.Equal(L.T("לא נמצא גיבוי בתיקייה הזו."), BackupEngine.RestoreTest(Temp.Dir(), 30));
        }

        [Fact]
        public void LabelsKeepSameNamedFoldersApart()
        {
            var labels = BackupEngine.Labels(new[] { Path.Combine("x", "Photos"), Path.Combine("y", "photos") });
            Assert.Equal(new[] { "Photos", "photos (2)" }, labels.Values.ToArray());
        }
    }
}
