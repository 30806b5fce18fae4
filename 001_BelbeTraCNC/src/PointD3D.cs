using System;
using System.Globalization;

namespace BelbeTra.CNC
{
    /// <summary>
    /// A point in the CNC's three axes. An axis without a value is null: a move to such a point
    /// leaves that axis where it is. Written and read in the form [x,y,z].
    /// </summary>
    public class PointD3D
    {
        #region Constructors

        public PointD3D(double? x = null, double? y = null, double? z = null)
        {
            X = x;
            Y = y;
            Z = z;
        }

        #endregion Constructors

        #region Properties

        public double? X { get; set; }

        public double? Y { get; set; }

        public double? Z { get; set; }

        /// <summary>
        /// A new (0,0,0) on every read, since callers change the point they get.
        /// </summary>
        public static PointD3D Zero
        {
            get
            {
                return new PointD3D(0, 0, 0);
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Reads [x,y,z] in the firmware's culture; an empty part is a null axis.
        /// </summary>
        public static PointD3D Parse(string text)
        {
            return Parse(text, CNCUtils.FIRMWARE_CULTURE);
        }

        public static PointD3D Parse(string text, CultureInfo culture)
        {
            var parts = text.Trim().TrimStart('[').TrimEnd(']').Split(',');

            if (parts.Length != 3)
            {
                throw new FormatException(string.Format("Not a point in the form [x,y,z]: {0}", text));
            }

            return new PointD3D(ParseAxis(parts[0], culture), ParseAxis(parts[1], culture), ParseAxis(parts[2], culture));
        }

        private static double? ParseAxis(string text, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return double.Parse(text, NumberStyles.Float, culture);
        }

        public static PointD3D Copy(PointD3D point)
        {
            return new PointD3D(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Takes the other point off this one in place. A null axis on either side gives null. A
        /// null point, such as the zero of a CNC that sent no calibration, takes nothing off.
        /// </summary>
        public void Subtract(PointD3D point)
        {
            if (point == null)
            {
                return;
            }

            X -= point.X;
            Y -= point.Y;
            Z -= point.Z;
        }

        public void Subtract(double x, double y, double z)
        {
            X -= x;
            Y -= y;
            Z -= z;
        }

        /// <summary>
        /// True when every axis that both points have differs by at most 1.
        /// </summary>
        public bool NearPosition(PointD3D target)
        {
            return IsNear(X, target.X) && IsNear(Y, target.Y) && IsNear(Z, target.Z);
        }

        private static bool IsNear(double? value, double? target)
        {
            return value == null || target == null || Math.Abs(value.Value - target.Value) <= 1;
        }

        public override bool Equals(object obj)
        {
            var point = obj as PointD3D;

            return point != null && X == point.X && Y == point.Y && Z == point.Z;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public override string ToString()
        {
            return string.Format("[{0},{1},{2}]", FormatAxis(X), FormatAxis(Y), FormatAxis(Z));
        }

        private static string FormatAxis(double? value)
        {
            return value.HasValue ? value.Value.ToString(CNCUtils.FIRMWARE_CULTURE) : string.Empty;
        }

        #endregion Methods
    }
}
