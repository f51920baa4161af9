/*
 * Tests scanning, suspicious-file checks, cleanup, translation and settings persistence, against
 * fresh temp files or the shared AppSettings.Current. Tests that change AppSettings.Current
 * restore it in finally blocks, since later tests read the same instance. Expected texts go
 * through L.T, so they match whichever language is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PrivoRa.Tests
{
    public class ScanTests
    {
        static FileEntry Entry(string path) { return Scanner.Make(new FileInfo(path)); }

        [Fact]
        public void SuspiciousNamesAndDisguisedContent()
        {
            string dir = Temp.Dir();
            // Check returns a reason text or null. A space before a second extension, an .apk, MZ
            // content under a .jpg name and a .vbs each give a reason. A .jpg with JPEG-like
            // leading characters gives null.
            Assert.Contains(L.T("סיומת כפולה"), Suspicious.Check(Entry(Temp.Write(dir, "photo.jpg .exe", "x"))));
            Assert.Equal(L.T("קובץ התקנה של אפליקציית Android"), Suspicious.Check(Entry(Temp.Write(dir, "game.apk", "x"))));
            Assert.Contains(L.T("התוכן הוא תוכנה"), Suspicious.Check(Entry(Temp.Write(dir, "cat.jpg", "MZ\u0090\0program"))));
            Assert.Equal(L.T("סקריפט שמריץ פקודות במחשב"), Suspicious.Check(Entry(Temp.Write(dir, "run.vbs", "x"))));
            Assert.Null(Suspicious.Check(Entry(Temp.Write(dir, "real.jpg", "\u00ff\u00d8\u00ff\u00e0 jpeg"))));
        }

        [Fact]
        public void ScanSkipsExcludedHiddenAndSystemNamesAndDatesFilesByName()
        {
            string dir = Temp.Dir();
            Temp.Write(dir, "IMG_20190704_101010.jpg", "x");
            // 20230230 is not a valid date, since February has no 30th, so the file name must not
            // become this file's date source.
            Temp.Write(dir, "20230230 not a date.jpg", "x");
            // The node_modules folder, the excluded folder, the dot folder, Thumbs.db and a file
            // ending in PartialSuffix must all be skipped, leaving only the two top-level .jpg
            // files.
            Temp.Write(dir, Path.Combine("node_modules", "skip.js"), "x");
            Temp.Write(dir, Path.Combine("private", "skip.txt"), "x");
            Temp.Write(dir, Path.Combine(".hidden", "skip.txt"), "x");
            Temp.Write(dir, "Thumbs.db", "x");
            Temp.Write(dir, "half.jpg" + CopyEngine.PartialSuffix, "x");
            // The exclusion goes into the shared settings, and the finally block clears the whole
            // list so later tests see it empty.
            AppSettings.Current.ExcludedFolders.Add(Path.Combine(dir, "private"));
            List<FileEntry> files;
            try { files = Scanner.Scan(new[] { dir }, null, CancellationToken.None, null); }
            finally { AppSettings.Current.ExcludedFolders.Clear(); }

            Assert.Equal(new[] { "20230230 not a date.jpg", "IMG_20190704_101010.jpg" }, files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            var dated = files.Single(f => f.Name.StartsWith("IMG"));
            // The name IMG_20190704_101010 gives 2019-07-04 as BestDate and Camera as Origin.
            Assert.Equal(new DateTime(2019, 7, 4), dated.BestDate);
            Assert.Equal(Origins.Camera, dated.Origin);
            Assert.NotEqual(L.T("לפי התאריך בשם הקובץ"), files.Single(f => f.Name.StartsWith("2023")).DateSource);
        }

        [Fact]
        public void CleanupFindsOnlyOldJunkAndCleansEachKindItsWay()
        {
            // Junk is written to the real temp and Downloads folders, made old through its
            // last-write time: 3 days for a .tmp file and 40 days for an installer.
            string old = Temp.Write(Path.GetTempPath(), "old-" + Guid.NewGuid() + ".tmp", "old", DateTime.Now.AddDays(-3));
            string fresh = Temp.Write(Path.GetTempPath(), "fresh-" + Guid.NewGuid() + ".tmp", "new");
            string setup = Temp.Write(AppPaths.Downloads, "setup-" + Guid.NewGuid() + ".exe", "MZ", DateTime.Now.AddDays(-40));
            string shot = Temp.Write(Temp.Dir(), "Screenshot_2020-01-01.png", "png");

            // Categories are read by index. Index 0 must hold the old .tmp but not the fresh one,
            // 2 only the installer, and 3 only the screenshot entry passed in. Index 4 must have 0
            // bytes.
            var cats = Cleanup.Analyze(new List<FileEntry> { Entry(shot) });

            Assert.Contains(old, cats[0].Files);
            Assert.DoesNotContain(fresh, cats[0].Files);
            Assert.Equal(new[] { setup }, cats[2].Files);
            Assert.Equal(new[] { shot }, cats[3].Files);
            Assert.Equal(0, cats[4].Bytes);

            // Only Files and Permanent are set. The old .tmp is removed permanently and the
            // installer the default way, which must still record it in a delete journal.
            var chosen = new List<CleanupCategory>
            {
                new CleanupCategory { Permanent = true, Files = { old } },
                new CleanupCategory { Files = { setup } },
            };
            string result = Cleanup.Clean(chosen, IntPtr.Zero, new OpControl(), null);

            Assert.StartsWith(L.T("נמחקו ") + 1, result);
            Assert.False(File.Exists(old) || File.Exists(setup));
            Assert.True(File.Exists(fresh));
            Assert.Contains(Journal.All(), j => j.Type == "delete" && j.Items.Any(i => i.Source == setup));
        }

        [Fact]
        public void EnglishComesFromTheShippedFileAndAMissingStringStaysHebrew()
        {
            // With Language "en", L.T looks strings up in the English file, a string without an
            // entry comes back unchanged, and Rtl is false. Resetting Language to null in finally
            // brings back the Hebrew text and Rtl true.
            AppSettings.Current.Language = "en";
            try
            {
                Assert.Equal("Home", L.T("דף ראשי"));
                Assert.Equal("Organizes · backs up · frees space", L.T("מסדר · מגבה · נותן עוד זיכרון"));
                Assert.Equal("מחרוזת שאין לה תרגום", L.T("מחרוזת שאין לה תרגום"));
                Assert.False(L.Rtl);
                Assert.Contains(L.Available, x => x.Code == "en");
            }
            finally { AppSettings.Current.Language = null; }
            Assert.Equal("דף ראשי", L.T("דף ראשי"));
            Assert.True(L.Rtl);
        }

        [Fact]
        public void SettingsAreSavedAndReadBackWithEveryKey()
        {
            var s = AppSettings.Current;
            // MemberwiseClone keeps a shallow copy of every field. The test assigns new list
            // objects rather than changing the old ones, so the copy still holds the original
            // lists for the finally block.
            var keep = (AppSettings)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(s, null);
            try
            {
                s.Language = "en"; s.LanguageOfferDeclined = "fr"; s.DarkMode = true; s.LargeFont = true; s.Notifications = false;
                s.DeleteLimit = 77; s.TypeConfirmAbove = 7; s.BlurThreshold = 12.5; s.DarkThreshold = 33; s.OldYears = 9; s.SimilarDistance = 3;
                s.ExcludedFolders = new List<string> { "/x/a", "b" }; s.Sources = new List<string> { "/src" }; s.BackupSources = new List<string> { "/b1", "/b2" };
                s.BackupDest = "/dest"; s.BackupKeepVersions = false; s.BackupSchedule = "weekly"; s.BackupTime = "06:30"; s.CleanupReminder = "weekly";
                // LastBackupResult holds a line break, and the value read back is expected to have
                // a space there instead.
                s.LastBackup = new DateTime(2026, 1, 2, 3, 4, 5); s.LastBackupResult = "ok\nline"; s.Favorites = new HashSet<string> { "/p.jpg" };
                s.Save();

                // Load is private and static, so it is called by reflection to read the saved file
                // into a new object instead of reusing Current.
                var r = (AppSettings)typeof(AppSettings).GetMethod("Load", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

                foreach (var f in typeof(AppSettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object want = f.GetValue(s), got = f.GetValue(r);
                    // Collections are compared element by element. Strings are enumerable too, so
                    // they are excluded here and compared whole.
                    if (want is System.Collections.IEnumerable && !(want is string))
                        Assert.Equal(((System.Collections.IEnumerable)want).Cast<object>(), ((System.Collections.IEnumerable)got).Cast<object>());
                    else if (f.Name == "LastBackupResult") Assert.Equal("ok line", got);
                    else Assert.Equal(want, got);
                }

                // reopened, the settings show the backup time that was saved
                string shown = null;
                // Builds the settings page on an STA thread and reads its private backupTime box.
                Pages.Run(() => { using (var page = new SettingsPage()) shown = Pages.Get<System.Windows.Forms.TextBox>(page, "backupTime").Text; });
                Assert.Equal("06:30", shown);
            }
            finally
            {
                // Puts every public field back and saves, so the settings file on disk returns to
                // its state before the test.
                foreach (var f in typeof(AppSettings).GetFields(BindingFlags.Instance | BindingFlags.Public)) f.SetValue(s, f.GetValue(keep));
                s.Save();
            }
        }
    }
}
