/*
 * Holds the front and back point lists of a two-sided job and derives what printing needs from
 * them: per-side points, mirrored when that side is inverted and stripped of consecutive repeats,
 * plus min/max bounds, total axis travel and Y offsets that centre each side. GetPointsFor caches
 * its result per side on first call, so later changes to GCodeFrontPoints or GCodeBackPoints are
 * not seen there. The limit properties analyse the raw lists lazily, treating a stored value equal
 * to PointD3D.Zero as not yet computed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using log4net;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core.Machines;

namespace BelbeTra.VendingMachines.Tagging.Core
{
	public class GCodeBatch
	{
		private readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Caches of GetPointsFor output; null until the first call for that side.
		/// </summary>
		private List<PointD3D> _gCodeFrontPoints;
		private List<PointD3D> _gCodeBackPoints;

		public List<PointD3D> GCodeBackPoints { get; set; }
		public List<PointD3D> GCodeFrontPoints { get; set; }
		// ReSharper disable InconsistentNaming
		private PointD3D _minLimitsFront = PointD3D.Zero;
		/// <summary>
		/// Bounds of the raw, non-inverted front points; a side with no points keeps Zero and is
		/// re-analysed on each read.
		/// </summary>
		public PointD3D MaxLimitsFront
		{
			get
			{
				if (_maxLimitsFront != null && _maxLimitsFront.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Front);
				return _maxLimitsFront;
			}
		}
		private PointD3D _maxLimitsFront = PointD3D.Zero;
		private PointD3D _minLimitsBack = PointD3D.Zero;
		public PointD3D MaxLimitsBack
		{
			get
			{
				if (_maxLimitsBack != null && _maxLimitsBack.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Back);
				return _maxLimitsBack;
			}
		}
		private PointD3D _maxLimitsBack = PointD3D.Zero;
		public PointD3D MinLimitsFront
		{
			get
			{
				if (_minLimitsFront != null && _maxLimitsFront.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Front);
				return _minLimitsFront;
			}
		}
		public PointD3D MinLimitsBack
		{
			get
			{
				if (_minLimitsBack != null && _minLimitsBack.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Back);
				return _minLimitsBack;
			}
		}
		/// <summary>
		/// Sum of absolute per-axis travel between consecutive points.
		/// </summary>
		private PointD3D _totalRunFront = PointD3D.Zero;
		public PointD3D TotalRunFront
		{
			get
			{
				if (_totalRunFront != null && _totalRunFront.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Front);
				return _totalRunFront;
			}
		}
		private PointD3D _totalRunBack = PointD3D.Zero;
		public PointD3D TotalRunBack
		{
			get
			{
				if (_totalRunBack != null && _totalRunBack.Equals(PointD3D.Zero))
					AnalyzeLimits(PrintSide.Back);
				return _totalRunBack;
			}
		}
		// ReSharper restore InconsistentNaming

		public double TimeToPrint { get; set; }

		public double FrontYOffset { get; set; }
		public double BackYOffset { get; set; }

		public bool AutoCleanDuplicatedCommands { get; set; }
		public bool InvertFront { get; set; }
		public bool HasFrontPoints
		{
			get { return GCodeFrontPoints != null && GCodeFrontPoints.Count > 0; }
		}
		public bool InvertBack { get; set; }
		public bool HasBackPoints
		{
			get { return GCodeBackPoints != null && GCodeBackPoints.Count > 0; }
		}

		internal GCodeBatch()
		{
			GCodeFrontPoints = new List<PointD3D>();
			GCodeBackPoints = new List<PointD3D>();
			AutoCleanDuplicatedCommands = true;
		}

		/// <summary>
		/// Keeps the given list references; a null list is tolerated by HasFrontPoints,
		/// HasBackPoints and GetPointsFor.
		/// </summary>
		internal GCodeBatch(List<PointD3D> gCodeFrontPoints, List<PointD3D> gCodeBackPoints)
			: this()
		{
			GCodeFrontPoints = gCodeFrontPoints;
			GCodeBackPoints = gCodeBackPoints;
		}

		private bool IsSideInverted(PrintSide side)
		{
			return (side == PrintSide.Front && (InvertFront)) || (side == PrintSide.Back && (InvertBack));
		}

		/// <summary>
		/// Drops each point equal to the one before it, so only consecutive repeats go; lastPoint
		/// starts at Zero, so a leading point equal to Zero is dropped too.
		/// </summary>
		private List<PointD3D> CleanDuplicatedPoints(List<PointD3D> pointsToMove)
		{
			var points = new List<PointD3D>();
			var lastPoint = PointD3D.Zero;
			foreach (var point in pointsToMove)
			{
				if (!point.Equals(lastPoint))
				{
					points.Add(point);
				}
				lastPoint = point;
			}
			return points;
		}

		/// <summary>
		/// Negates X and mirrors Y inside the list's own Y range: with minY 2 and maxY 10, Y 3
		/// becomes 10 - 3 + 2 = 9, so the range is kept; a null X or Y stays null and Z is
		/// unchanged.
		/// </summary>
		private List<PointD3D> InvertPoints(List<PointD3D> points)
		{
			var invertedPoints = new List<PointD3D>();
			double? minY, maxY;
			GetYBounds(points, out minY, out maxY);
			foreach (var point in points)
			{
				invertedPoints.Add(new PointD3D(point.X * -1, maxY - point.Y + minY, point.Z));
			}
			return invertedPoints;
		}

		private void GetYBounds(List<PointD3D> points, out double? minY, out double? maxY)
		{
			// An empty list throws, so GetPointsFor inverts only a side that has points.
			if (points.Count == 0)
				throw new ArgumentException();
			minY = null;
			maxY = null;
			// Points without Y are skipped; if none has Y, both bounds stay null and every
			// mirrored Y becomes null.
			foreach (var point in points)
			{
				if (!point.Y.HasValue)
					continue;
				if (minY == null)
					minY = maxY = point.Y;
				if (point.Y > maxY)
					maxY = point.Y;
				else if (point.Y < minY)
					minY = point.Y;
			}
		}

		private List<PointD3D> GetPointsForSide(PrintSide side)
		{
			var gCodePointsToPrint = new List<PointD3D>();
			if (side == PrintSide.Front)
				gCodePointsToPrint = GCodeFrontPoints;
			if (side == PrintSide.Back)
				gCodePointsToPrint = GCodeBackPoints;
			return gCodePointsToPrint;
		}

		private void AnalyzeLimits(PrintSide printSide)
		{
			// Sides are tested bitwise; an empty side is skipped, leaving its fields at Zero.
			if ((printSide & PrintSide.Front) == PrintSide.Front && GCodeFrontPoints.Count != 0)
			{
				AnalyzeLimits(GCodeFrontPoints, out _minLimitsFront, out _maxLimitsFront, out _totalRunFront);
			}
			if ((printSide & PrintSide.Back) == PrintSide.Back && GCodeBackPoints.Count != 0)
			{
				AnalyzeLimits(GCodeBackPoints, out _minLimitsBack, out _maxLimitsBack, out _totalRunBack);
			}
		}

		private void AnalyzeLimits(List<PointD3D> points, out PointD3D minLimits, out PointD3D maxLimits, out PointD3D totalRun)
		{
			// Bounds start at the opposite extremes so the first value replaces them; comparisons
			// with a null coordinate are false, so nulls never move a bound, and an axis with no
			// values keeps MaxValue or MinValue.
			minLimits = new PointD3D(double.MaxValue, double.MaxValue, double.MaxValue);
			maxLimits = new PointD3D(double.MinValue, double.MinValue, double.MinValue);
			totalRun = PointD3D.Zero;
			var lastPoint = PointD3D.Zero;
			foreach (var point in points)
			{
				if (point.X < minLimits.X)
					minLimits.X = point.X;
				if (point.X > maxLimits.X)
					maxLimits.X = point.X;

				if (point.Y < minLimits.Y)
					minLimits.Y = point.Y;
				if (point.Y > maxLimits.Y)
					maxLimits.Y = point.Y;

				if (point.Z < minLimits.Z)
					minLimits.Z = point.Z;
				if (point.Z > maxLimits.Z)
					maxLimits.Z = point.Z;

				// Travel is measured from the last known coordinate on each axis, starting from
				// Zero; a null axis adds nothing and keeps its previous value, so (0,0,0),
				// (3,4,null), (1,4,2) gives run X 5, Y 4, Z 2.
				if (point.X != null)
				{
					totalRun.X += Math.Abs((double)(lastPoint.X - point.X));
				}
				if (point.Y != null)
				{
					totalRun.Y += Math.Abs((double)(lastPoint.Y - point.Y));
				}
				if (point.Z != null)
				{
					totalRun.Z += Math.Abs((double)(lastPoint.Z - point.Z));
				}

				if (point.X != null)
					lastPoint.X = point.X;
				if (point.Y != null)
					lastPoint.Y = point.Y;
				if (point.Z != null)
					lastPoint.Z = point.Z;
			}
		}

		public List<PointD3D> GetPointsFor(PrintSide side)
		{
			// Cached results are returned as they are, so inversion and deduplication run at most
			// once per side.
			if (side == PrintSide.Front && _gCodeFrontPoints != null) return _gCodeFrontPoints;
			if (side == PrintSide.Back && _gCodeBackPoints != null) return _gCodeBackPoints;

			var pointsToMove = GetPointsForSide(side) ?? new List<PointD3D>();

			// Inversion runs before deduplication; the count check keeps GetYBounds from throwing
			// on an empty side.
			if (IsSideInverted(side) && pointsToMove.Count > 0)
				pointsToMove = InvertPoints(pointsToMove);

			var cleanedPoints = CleanDuplicatedPoints(pointsToMove);
			if (side == PrintSide.Front)
				_gCodeFrontPoints = cleanedPoints;
			if (side == PrintSide.Back)
				_gCodeBackPoints = cleanedPoints;
			return cleanedPoints;
		}

		public void CalculateYOffset(Size size)
		{
			// Centres each side's Y extent in size.Height: with height 100, min Y 10 and max Y 50,
			// the offset is (100 - 40) / 2 - 10 = 20, moving the points to 30..70. It uses the raw
			// limits, and Y.Value throws if a limit's Y is null.
			FrontYOffset = ((size.Height - (MaxLimitsFront.Y.Value - MinLimitsFront.Y.Value)) / 2) - MinLimitsFront.Y.Value;
			BackYOffset = ((size.Height - (MaxLimitsBack.Y.Value - MinLimitsBack.Y.Value)) / 2) - MinLimitsBack.Y.Value;
		}

		// ReSharper disable UnusedLocals
		public void ValidatePoints(Size size)
		{
			var halfSize = size.Width / 2d;

			foreach(var point in GCodeBackPoints)
			{
				var x = point.X.GetValueOrDefault();
				var y = point.Y.GetValueOrDefault();
			}
		}
		// ReSharper restore UnusedLocals

		public void LogLimits(double SafeZ, double NonEngravingZ, double EngravingZ)
		{
			// Reading each limit property here triggers the lazy analysis; the same three Z
			// heights are logged under both sides.
			_logManager.Info("Front Statistics: ");
			_logManager.InfoFormat("Max X: {0}", MaxLimitsFront.X);
			_logManager.InfoFormat("Min X: {0}", MinLimitsFront.X);
			_logManager.InfoFormat("Max Y: {0}", MaxLimitsFront.Y);
			_logManager.InfoFormat("Min Y: {0}", MinLimitsFront.Y);
			_logManager.InfoFormat("Max Z: {0}", MaxLimitsFront.Z);
			_logManager.InfoFormat("Min Z: {0}", MinLimitsFront.Z);
			_logManager.InfoFormat("Total Run X (mm): {0}", TotalRunFront.X);
			_logManager.InfoFormat("Total Run Y (mm): {0}", TotalRunFront.Y);
			_logManager.InfoFormat("Total Run Z (mm): {0}", TotalRunFront.Z);
			_logManager.InfoFormat("Total Run (mm): {0}", TotalRunFront.X + TotalRunFront.Y + TotalRunFront.Z);
			_logManager.InfoFormat("Safe Z: {0}", SafeZ);
			_logManager.InfoFormat("Non-Engraving Z: {0}", NonEngravingZ);
			_logManager.InfoFormat("Engraving Z: {0}", EngravingZ);

			_logManager.Info("Back Statistics: ");
			_logManager.InfoFormat("Max X: {0}", MaxLimitsBack.X);
			_logManager.InfoFormat("Min X: {0}", MinLimitsBack.X);
			_logManager.InfoFormat("Max Y: {0}", MaxLimitsBack.Y);
			_logManager.InfoFormat("Min Y: {0}", MinLimitsBack.Y);
			_logManager.InfoFormat("Max Z: {0}", MaxLimitsBack.Z);
			_logManager.InfoFormat("Min Z: {0}", MinLimitsBack.Z);
			_logManager.InfoFormat("Total Run X (mm): {0}", TotalRunBack.X);
			_logManager.InfoFormat("Total Run Y (mm): {0}", TotalRunBack.Y);
			_logManager.InfoFormat("Total Run Z (mm): {0}", TotalRunBack.Z);
			_logManager.InfoFormat("Total Run (mm): {0}", TotalRunBack.X + TotalRunBack.Y + TotalRunBack.Z);
			_logManager.InfoFormat("Safe Z: {0}", SafeZ);
			_logManager.InfoFormat("Non-Engraving Z: {0}", NonEngravingZ);
			_logManager.InfoFormat("Engraving Z: {0}", EngravingZ);
		}
	}
}
