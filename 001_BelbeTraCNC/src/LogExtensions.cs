using System;
using log4net;
using log4net.Core;

namespace BelbeTra.VendingMachines.Tagging.Utils
{
    /// <summary>
    /// Logging at the CNC level, between DEBUG and INFO, for the CNC's traffic.
    /// </summary>
    public static class LogExtensions
    {
        public static readonly Level CNC = new Level(35000, "CNC");

        public static void CNCFormat(this ILog log, string format, params object[] args)
        {
            if (log.Logger.IsEnabledFor(CNC))
            {
                log.Logger.Log(typeof(LogExtensions), CNC, string.Format(format, args), null);
            }
        }
    }
}
