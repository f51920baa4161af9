using System;
using System.Threading;

namespace PrivoRa
{
    /// <summary>Cancel and pause for a running operation; the work calls Checkpoint between steps.</summary>
    public class OpControl
    {
        public readonly CancellationTokenSource Cts = new CancellationTokenSource();
        public volatile bool Paused;

        /// <summary>Throws once cancelled; while paused it waits here, so a cancel still ends the wait.</summary>
        public void Checkpoint()
        {
            while (Paused && !Cts.IsCancellationRequested) Thread.Sleep(100);
            Cts.Token.ThrowIfCancellationRequested();
        }
    }
}
