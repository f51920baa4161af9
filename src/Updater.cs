using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>
    /// Looks for a newer version at the address in GIGASPARE_UPDATE_URL, a text file whose first line is
    /// the latest version and whose second is its download page ("#" lines are comments). Without the
    /// address nothing is checked.
    /// </summary>
    public static class Updater
    {
        public static void CheckInBackground(Form owner)
        {
            string url = Environment.GetEnvironmentVariable("GIGASPARE_UPDATE_URL");
            if (string.IsNullOrEmpty(url)) return;
            var t = new Thread(() =>
            {
                try
                {
                    string[] lines;
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                        lines = wc.DownloadString(url).Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
                    var latest = new Version(lines[0]);
                    string page = lines.Length > 1 ? lines[1] : url;
                    var mine = typeof(Updater).Assembly.GetName().Version;
                    AppDiag.Write("update check: latest " + latest + ", this " + mine);
                    if (latest <= new Version(mine.Major, mine.Minor, mine.Build)) return;
                    owner.BeginInvoke(new Action(() =>
                    {
                        if (Ui.Ask(owner, L.T("יש גרסה חדשה של GigaSpare: ") + latest + L.T("\nלפתוח את דף ההורדה?"))) Ui.OpenPath(page);
                    }));
                }
                catch (Exception ex) { AppDiag.Write("update check failed: " + ex.Message); }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
