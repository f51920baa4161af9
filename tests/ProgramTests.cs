/*
 * Runs the built program under mono as a child process, once per scheduled-task argument. Each run
 * gets a temporary HOME holding a settings.ini, so it reads its settings from there. Start waits
 * up to two minutes and requires exit code 0. The tests then check the backup tree, the catalogue
 * file and the actions log, and read saved values back with Setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PrivoRa.Tests
{
    /// <summary>The starts that the scheduled tasks make, each run as its own process with its own HOME.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Start removes XDG_DATA_HOME from the child's environment, so this HOME-based folder is
        /// the data folder under test.
        /// </summary>
        static string DataOf(string home) { return Path.Combine(home, ".local", "share", "ZalvoDor"); }

        static void Start(string home, string arg, string settings)
        {
            Directory.CreateDirectory(DataOf(home));
            // Every run gets Notifications=0 appended after the given settings lines.
            File.WriteAllText(Path.Combine(DataOf(home), "settings.ini"), settings + "\nNotifications=0\n");
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arg) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (var p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        static string Setting(string home, string key)
        {
            // Returns the text after "key="; Single throws if the key is absent or appears twice.
            return File.ReadAllLines(Path.Combine(DataOf(home), "settings.ini")).Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        [Fact]
        public void ScheduledBackupBacksUpTheSavedFoldersAndReports()
        {
            string home = Temp.Dir(), src = Temp.Dir(), dest = Temp.Dir();
            Temp.Write(src, "a.txt", "precious");

            Start(home, "/backup", "BackupSources=" + src + "\nBackupDest=" + dest);

            // The backup is expected under dest/PrivoRaBackup/<machine name>, with files in
            // current/<source folder name> and exactly one file in reports.
            string root = Path.Combine(dest, "PrivoRaBackup", Environment.MachineName);
            Assert.Equal("precious", File.ReadAllText(Path.Combine(root, "current", Path.GetFileName(src), "a.txt")));
            Assert.Single(Directory.GetFiles(Path.Combine(root, "reports")));
            Assert.StartsWith("הצליח", Setting(home, "LastBackupResult"));
        }

        [Fact]
        public void ScheduledBackupWaitsForADisconnectedDestination()
        {
            // dest is never created. The run must still exit with 0 and leave neither dest nor the
            // backup catalogue behind.
            string home = Temp.Dir(), src = Temp.Dir(), dest = Path.Combine(Temp.Dir(), "unplugged");
            Temp.Write(src, "a.txt", "precious");

            Start(home, "/backup", "BackupSources=" + src + "\nBackupDest=" + dest);

            Assert.False(Directory.Exists(dest));
            Assert.False(File.Exists(Path.Combine(DataOf(home), "backup-catalog.tsv")));
        }

        [Fact]
        public void CleanupReminderOnlyReportsWhatCanBeFreed()
        {
            string home = Temp.Dir();
            // A 60-day-old installer in Downloads must stay in place. The reminder only writes a
            // line to actions.log.
            string setup = Temp.Write(Path.Combine(home, "Downloads"), "setup.exe", "MZ installer", DateTime.Now.AddDays(-60));

            Start(home, "/cleanup-reminder", "Sources=" + Path.Combine(home, "Downloads"));

            Assert.True(File.Exists(setup));
            Assert.Contains("\t" + L.T("תזכורת") + "\t", File.ReadAllText(Path.Combine(DataOf(home), "actions.log")));
        }
    }
}
