/*
 * Opens a window filled by a WMPControl and plays the file given as the only argument once the
 * window shows. Each MediaEnded, ErrorOccurred and Click event is shown both in the title and on
 * the console. A wrong argument count returns 2.
 */
using System;
using System.Windows.Forms;

namespace WMPControlExample
{
    /// <summary>
    /// Plays a file in a window and shows the control's events in the title and on the console.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono WMPControlExample.exe <file>");
                return 2;
            }

            var form = new Form { Text = "WMPControl", Width = 480, Height = 320 };
            var player = new WMPControl.WMPControl { Dock = DockStyle.Fill };
            form.Controls.Add(player);

            Action<string> show = text =>
            {
                form.Text = text;
                Console.WriteLine(text);
            };
            player.MediaEnded += (s, e) => show("MediaEnded");
            player.ErrorOccurred += message => show("ErrorOccurred: " + message);
            player.Click += (s, e) => show("Click");

            // Play runs from Shown, once the form and control are on screen; Application.Run
            // blocks until the window is closed.
            form.Shown += (s, e) => player.Play(args[0]);
            Application.Run(form);
            return 0;
        }
    }
}
