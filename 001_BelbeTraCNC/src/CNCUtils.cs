using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BelbeTra.CNC
{
    /// <summary>
    /// Builds and reads the text that goes to and comes from the grbl firmware.
    /// </summary>
    public static class CNCUtils
    {
        #region Types

        /// <summary>
        /// The G codes sent by this library; the value is the G number.
        /// </summary>
        public enum GCodeCommands
        {
            G0_RAPIDLINEAR = 0,
            Linear_Move = 1,
            Set_Position = 92
        }

        /// <summary>
        /// The G code and the axes read from one line; null where the line has none.
        /// </summary>
        public class GCodeParameters
        {
            public GCodeCommands? GCode { get; set; }

            public double? X { get; set; }

            public double? Y { get; set; }

            public double? Z { get; set; }
        }

        #endregion Types

        #region Fields

        /// <summary>
        /// The firmware reads and writes numbers with '.' as the decimal separator.
        /// </summary>
        public static readonly CultureInfo FIRMWARE_CULTURE = CultureInfo.InvariantCulture;

        private static readonly Regex _gCodeWord = new Regex(@"([GXYZ])\s*([-+]?\d*\.?\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex _firmwareVersion = new Regex(@"\d+\.\d+[a-z]*");
        private static readonly Regex _statusPosition = new Regex(@"(mpos|wpos):([^,|>]+),([^,|>]+),([^,|>]+)");

        #endregion Fields

        #region Methods

        /// <summary>
        /// For example "G1 X10.5 Y-2\n": the G code, then each axis that has a value, with at most 3
        /// decimals, always ending in a newline.
        /// </summary>
        public static string CreateGCommand(GCodeCommands gcode, double? x, double? y, double? z)
        {
            var command = new StringBuilder("G" + (int)gcode);

            AppendAxis(command, "X", x);
            AppendAxis(command, "Y", y);
            AppendAxis(command, "Z", z);

            return command.Append("\n").ToString();
        }

        private static void AppendAxis(StringBuilder command, string axis, double? value)
        {
            if (value.HasValue)
            {
                command.Append(" " + axis + value.Value.ToString("0.###", FIRMWARE_CULTURE));
            }
        }

        /// <summary>
        /// Reads the words G, X, Y and Z in any case. "$H" gives no G code and no axes.
        /// </summary>
        public static GCodeParameters ParseGCodeCommand(string text)
        {
            var parameters = new GCodeParameters();

            foreach (Match word in _gCodeWord.Matches(text))
            {
                var value = double.Parse(word.Groups[2].Value, NumberStyles.Float, FIRMWARE_CULTURE);

                switch (char.ToUpper(word.Groups[1].Value[0]))
                {
                    case 'G':
                        parameters.GCode = (GCodeCommands)(int)value;
                        break;
                    case 'X':
                        parameters.X = value;
                        break;
                    case 'Y':
                        parameters.Y = value;
                        break;
                    case 'Z':
                        parameters.Z = value;
                        break;
                }
            }

            return parameters;
        }

        /// <summary>
        /// The version in a lower-cased banner: "grbl 0.9j ['$' for help]" gives "0.9j". Null when
        /// the line has none, as a hash line.
        /// </summary>
        public static string GetFirmwareVersion(string line)
        {
            var version = _firmwareVersion.Match(line);

            return version.Success ? version.Value : null;
        }

        /// <summary>
        /// Reads a lower-cased status report such as
        /// "&lt;idle,mpos:1.000,2.000,3.000,wpos:0.000,0.000,0.000&gt;". A position the report
        /// lacks is null; a state this library does not know gives none.
        /// </summary>
        public static CurrentStatus GetStatus(string line, out PointD3D machinePosition, out PointD3D workPosition)
        {
            machinePosition = null;
            workPosition = null;

            foreach (Match position in _statusPosition.Matches(line))
            {
                var point = PointD3D.Parse(string.Format("[{0},{1},{2}]", position.Groups[2].Value, position.Groups[3].Value, position.Groups[4].Value));

                if (position.Groups[1].Value == "mpos")
                {
                    machinePosition = point;
                }
                else
                {
                    workPosition = point;
                }
            }

            CurrentStatus status;
            var state = line.TrimStart('<').Split(',', '|')[0];

            return Enum.TryParse(state, true, out status) && Enum.IsDefined(typeof(CurrentStatus), status) ? status : CurrentStatus.none;
        }

        #endregion Methods
    }
}
