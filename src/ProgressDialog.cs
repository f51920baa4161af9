using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>
    /// Runs work off the UI thread while a modal window shows its progress, with Cancel and, where the
    /// work allows it, Pause and Resume. The work reports through Report or ReportOp from its own
    /// thread; the window reads the latest report on a timer, so frequent reports cost nothing.
    /// </summary>
    public class ProgressDialog : Form
    {
        public readonly OpControl Control = new OpControl();

        private readonly Label text, detail;
        private readonly ProgressBar bar;
        private readonly Button pause, cancel;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 120 };
        private readonly object sync = new object();
        private string lastText = "", lastDetail = "";
        private double lastFraction = -1;
        private string opVerb;
        private OpProgress op;
        private bool finished;
        private volatile bool workEnded;

        private ProgressDialog(string title, bool canPause)
        {
            Text = "GigaSpare";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            RightToLeft = L.RtlYes; RightToLeftLayout = L.Rtl;
            Font = Theme.Base; BackColor = Theme.Card;
            ClientSize = new Size(Theme.S(560), Theme.S(190));
            var s = Ui.Stack();
            s.Dock = DockStyle.Fill;
            s.Padding = new Padding(Theme.S(16));
            Ui.Add(s, Ui.Wrap(title, 520, Theme.Bold, Theme.Text), true);
            text = Ui.Wrap("", 520, Theme.Base, Theme.Text);
            Ui.Add(s, text, true);
            bar = new ProgressBar { Height = Theme.S(18), Style = ProgressBarStyle.Marquee, Maximum = 1000 };
            Ui.Add(s, bar, true);
            detail = Ui.Label("", Theme.Small, Theme.Muted);
            detail.AutoSize = false; detail.AutoEllipsis = true; detail.Height = Theme.S(20);
            Ui.Add(s, detail, true);
            pause = Ui.Button(L.T("השהה"), "secondary", delegate
            {
                Control.Paused = !Control.Paused;
                pause.Text = Control.Paused ? L.T("המשך") : L.T("השהה");
            });
            pause.Visible = canPause;
            cancel = Ui.Button(L.T("ביטול"), "danger", delegate { StopWork(); });
            Ui.Add(s, Ui.Row(cancel, pause));
            Controls.Add(s);
            // The window closes itself on its own timer once the work has ended, so the close never
            // depends on a message posted from the worker thread.
            timer.Tick += delegate
            {
                ShowReport();
                if (workEnded && !finished) { finished = true; Close(); }
            };
        }

        /// <summary>fraction 0..1, or -1 when the share is unknown.</summary>
        public void Report(string text, double fraction, string detail = null)
        {
            lock (sync) { lastText = text ?? ""; lastFraction = fraction; lastDetail = detail ?? ""; op = null; }
        }

        /// <summary>
        /// Files and bytes done so far for a copy, backup or delete. The engines keep updating the same
        /// object while a file streams, so the window reads it afresh on every tick and the bar moves
        /// within a large file too.
        /// </summary>
        public void ReportOp(string verb, OpProgress p)
        {
            lock (sync) { opVerb = verb; op = p; }
        }

        private void ShowReport()
        {
            lock (sync)
            {
                if (op != null)
                {
                    var p = op;
                    lastFraction = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : p.Total > 0 ? (double)p.Done / p.Total : -1;
                    lastText = opVerb + " " + p.Done.ToString("N0") + " / " + p.Total.ToString("N0") + "  ·  " + Fmt.Size(p.BytesDone) + " / " + Fmt.Size(p.BytesTotal);
                    lastDetail = p.Current ?? "";
                }
                text.Text = lastText;
                detail.Text = lastDetail;
                if (lastFraction < 0) bar.Style = ProgressBarStyle.Marquee;
                else { bar.Style = ProgressBarStyle.Continuous; bar.Value = (int)(1000 * Math.Max(0, Math.Min(1, lastFraction))); }
            }
        }

        private void StopWork()
        {
            Control.Cts.Cancel();
            Control.Paused = false;
            cancel.Enabled = pause.Enabled = false;
            cancel.Text = L.T("עוצר...");
        }

        // Closing the window does not abandon the work: it is asked to stop, and the window closes when it has.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!finished) { e.Cancel = true; StopWork(); }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The work's result; default when it was cancelled midway (it threw OperationCanceledException) or
        /// failed, in which case the error is shown.
        /// </summary>
        public static T Run<T>(IWin32Window owner, string title, bool canPause, Func<ProgressDialog, T> work)
        {
            using (var d = new ProgressDialog(title, canPause))
            {
                T result = default(T);
                Exception error = null;
                d.Shown += delegate
                {
                    d.timer.Start();
                    var t = new Thread(() =>
                    {
                        try { result = work(d); }
                        catch (OperationCanceledException) { }
                        catch (Exception ex) { error = ex; }
                        d.workEnded = true;
                    });
                    t.IsBackground = true;
                    t.Start();
                };
                d.ShowDialog(owner);
                d.timer.Stop();
                if (error != null)
                {
                    AppDiag.Write("ERROR " + title + ": " + error);
                    Ui.Error(owner, L.T("הפעולה נכשלה:\n") + error.Message);
                }
                return result;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
