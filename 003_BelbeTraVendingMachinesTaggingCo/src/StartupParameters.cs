namespace BelbeTra.VendingMachines.Tagging.Core
{
    /// <summary>
    /// What a machine's StartupRoutine needs: the serial ports and the engraving settings. A
    /// machine that uses one of the nullable values reads it with .Value.
    /// </summary>
    public class StartupParameters
    {
        public string ControllerComPort { get; set; }

        public int ControllerBaudRate { get; set; }

        public string CNCComPort { get; set; }

        public int CNCBaudRate { get; set; }

        public bool CNCDebug { get; set; }

        public double? EngravingPressure { get; set; }

        public double? BezierPointsPerCurve { get; set; }

        public double? EngravingThickness { get; set; }
    }
}
