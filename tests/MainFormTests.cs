/*
 * Builds the main form on a single-threaded apartment thread and expects SpeedCheck to return nine
 * rows, none containing "ERROR".
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace PrivoRa.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void EveryPageOpensWithoutAnError()
        {
            List<string> rows = null;
            Exception error = null;
            // Windows Forms runs on a single-threaded apartment, as Program.Main does.
            var t = new Thread(() =>
            {
                // The exception is caught and kept so it can be asserted on the test thread after
                // Join. An exception left on the worker thread would not fail the test by itself.
                try { using (var f = new MainForm()) rows = f.SpeedCheck(); }
                catch (Exception ex) { error = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            Assert.Null(error);
            Assert.Equal(9, rows.Count);
            Assert.DoesNotContain(rows, r => r.Contains("ERROR"));
        }
    }
}
