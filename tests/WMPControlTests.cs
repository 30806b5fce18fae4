/*
 * Plays real files through WMPControl and checks its events, which arrive through Windows Forms
 * messages, so PumpUntil runs the message loop with a 5 s limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelbeTra.Tests
{
    public class WMPControlTests
    {
        /// <summary>
        /// Pumps the Windows Forms messages until done is true or 5 s pass.
        /// </summary>
        private static bool PumpUntil(Func<bool> done)
        {
            // done() is checked once more after the loop so a condition met on the last pump still
            // counts.
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
            }
            return done();
        }

        [Fact]
        public void PlayExistingFile_RepeatsByDefaultAndPlaysOnceWithRepeatOff()
        {
            // GetTempFileName creates an empty file, which is expected to play to an end.
            var file = Path.GetTempFileName();
            try
            {
                using (var control = new WMPControl.WMPControl())
                {
                    var ended = 0;
                    control.MediaEnded += (s, e) => ended++;

                    control.Play(file);
                    Assert.True(PumpUntil(() => ended >= 2));

                    control.Repeat = false;
                    ended = 0;
                    control.Play(file);
                    // With Repeat off the full 5 s pass without a second end, and exactly one is
                    // counted.
                    Assert.False(PumpUntil(() => ended >= 2));
                    Assert.Equal(1, ended);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PlayMissingFile_RaisesErrorWithCodeAndPath()
        {
            // A fresh GUID name gives a path that does not exist.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            using (var control = new WMPControl.WMPControl())
            {
                string error = null;
                control.ErrorOccurred += message => error = message;

                control.Play(file);

                Assert.True(PumpUntil(() => error != null));
                // The message is "Error", a hex code, "in" and the path, escaped for the regex.
                Assert.Matches("^Error [0-9A-F]+ in " + System.Text.RegularExpressions.Regex.Escape(file) + "$", error);
            }
        }
    }
}
