using System;
using System.Threading;
using BelbeTra.CNC;

namespace CNCExample
{
    /// <summary>
    /// Connects to a grbl CNC on the given serial port, homes it, moves it and prints what it reports.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono CNCExample.exe <port>");
                return 2;
            }

            log4net.Config.BasicConfigurator.Configure();

            var cnc = new CNCController(args[0], true);
            var connected = new ManualResetEvent(false);
            var timedOut = new ManualResetEvent(false);

            cnc.CNCConnected += () =>
            {
                Console.WriteLine("CNC connected.");
                connected.Set();
            };
            cnc.AttemptToConnectTimeout += () =>
            {
                Console.WriteLine("No answer from the CNC in 5 s.");
                timedOut.Set();
            };
            cnc.PositionChanged += (machine, work) => Console.WriteLine("Position: machine {0}, work {1}", machine, work);

            try
            {
                cnc.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot open {0}: {1}", args[0], e.Message);
                return 1;
            }

            // The commands run here, not in the CNCConnected handler: the command threads start
            // only after that handler returns.
            if (WaitHandle.WaitAny(new WaitHandle[] { connected, timedOut }) == 0)
            {
                cnc.RunHomeCycle();
                cnc.ExecuteCommand(CNCUtils.GCodeCommands.G0_RAPIDLINEAR, 10, 10);
                Console.WriteLine(cnc.GetStatus());
                Console.WriteLine("Serial number: {0}, firmware: {1}", cnc.SerialNumber, cnc.FirmwareVersion);
            }

            cnc.Stop();
            return 0;
        }
    }
}
