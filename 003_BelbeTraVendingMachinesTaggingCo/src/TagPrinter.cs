/*
 * Runs a tag-engraving machine built from two serial devices: a Controller that drives the drawer
 * stepper, product RFID reader, door lock, light and tool power, and a CNCController that moves
 * the engraving head. A Tag's text geometry goes through GetPoints and GetBezierCurvePoints into
 * flat lists of 3D points, which GenerateBatch packs into a GCodeBatch that PrintFrontSide or
 * PrintBackSide later runs from a calibrated origin. The Controller and CNC properties are shared
 * by nearly every method: StartController and StartCNC create them, the Stop methods null them,
 * and most other members use them without a null check. DefineEngravingZ should run before
 * GenerateBatch, because GetPoints reads the Z depths it sets. SetOffset then ApplyCalibration
 * must run before printing, because the print methods read the origins that ApplyCalibration
 * stores.
 */
using log4net;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Objects;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    public class TagPrinter : IDisposable
    {
        /// <summary>
        /// Stored origins with MachineOperationOffset already subtracted; they stay null until
        /// ApplyCalibration runs, and the print methods dereference them.
        /// </summary>
        private PointD3D _backOrigin = null;
        private PointD3D _frontOrigin = null;

        /// <summary>
        /// Poll interval in milliseconds for the wait loops in TurnDrawerToFront and
        /// TurnDrawerToBack.
        /// </summary>
        private const int CK_WaitDrawer = 10; //10ms

        /// <summary>
        /// Added to the origin Z before a batch runs, and its absolute value (10) is the base of
        /// EngravingZ in DefineEngravingZ.
        /// </summary>
        private const double CK_Safe_Z = -10;
        /// <summary>
        /// Subtracted in DefineEngravingZ; because the pressure cancels out there, NonEngravingZ
        /// always ends up 10 - 1.25 = 8.75.
        /// </summary>
        private const double CK_NonEngravingZTolerance = 1.25;

        public event Action OnControllerConnected;
        public event Action OnControllerTimeout;
        public event Action OnCNCTimeout;
        public event Action<CardInfo> OnProductReceived;
        public event Action OnCNCConnected;

        public PointD3D MachineOperationOffset { get; set; }
        public PointD3D PutRemoveTagPosition { get; set; }
        public PointD3D TurnDrawer90Position { get; set; }
        public PointD3D TurnDrawer180Position { get; set; }
        public PointD3D IdlePosition { get; set; }

        /// <summary>
        /// Both Z depths start at 0 from the constructor until DefineEngravingZ sets them;
        /// GetPoints writes them straight into the point list.
        /// </summary>
        public double NonEngravingZ { get; set; }
        public double EngravingZ { get; set; }
        /// <summary>
        /// Pass count for GetPoints: z runs from 0 while z &lt; EngravingThickness, so 2.5 gives
        /// three passes and 0 gives none.
        /// </summary>
        public double EngravingThickness { get; set; }
        /// <summary>
        /// Sampling density for GetBezierCurvePoints; t advances by 1 / this value, so 4 samples t
        /// = 0, 0.25, 0.5 and 0.75.
        /// </summary>
        public double BezierPointsPerCurve { get; set; }
        public bool AutomaticHoming { get; set; }

        private Controller Controller { get; set; }
        private CNCController CNC { get; set; }

        /// <summary>
        /// Both status checks are false rather than throwing when CNC has not been created or has
        /// been stopped.
        /// </summary>
        public bool IsCNCRunning => CNC != null && CNC.Status == CurrentStatus.Run;

        public bool IsCNCConnected => CNC != null && CNC.IsPortOpen;

        public bool IsControllerConnected => Controller != null && (Controller.Running || Controller.IsPaused);

        /// <summary>
        /// Reads Controller directly, so it only works after StartController; the drawer-turning
        /// methods branch on it.
        /// </summary>
        public StepperPosition StepperPosition => Controller.StepperPosition;

        public string CNCSerialNumber
        {
            get
            {
                if (IsCNCConnected && CNC != null)
                    return CNC.SerialNumber;

                // Null whenever the CNC port is not open, even if a CNC object exists.
                return null;
            }
        }

        private readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TagPrinter()
        {
            NonEngravingZ = 0;
            EngravingZ = 0;
            _logManager.Debug($"{nameof(TagPrinter)} - Constructor");
        }

        /// <summary>
        /// Only logs; devices are released through Dispose, not here.
        /// </summary>
        ~TagPrinter()
        {
            _logManager.Debug($"{nameof(TagPrinter)} - Destructor");
        }

        /// <summary>
        /// Expects a GeometryGroup whose children are GeometryGroups of PathGeometry; any other
        /// shape fails at the casts. A point with only z set means a vertical move, and a point
        /// with X and Y set means a horizontal move. For each segment it emits a move to the
        /// segment start, a plunge to EngravingZ, then the traced points, and it ends the list with
        /// a move to Z 0. Every pass uses the same EngravingZ; only the repetition count changes.
        /// </summary>
        private List<PointD3D> GetPoints(GeometryGroup gg)
        {
            List<PointD3D> points = new List<PointD3D>();

            //Engravando o texto
            foreach (Geometry g1 in gg.Children)
            {
                GeometryGroup g2 = (GeometryGroup)g1;
                foreach (Geometry geom in g2.Children)
                {
                    PathGeometry pg = ((PathGeometry)geom);
                    foreach (PathFigure pf in pg.Figures)
                    {
                        //Engravando a mesma coisa em "EngravingThickness" níveis de profundidade
                        for (int z = 0; z < EngravingThickness; z++)
                        {
                            // Reset on each pass so that every pass retraces the figure from its
                            // start point.
                            Point lastPos = pf.StartPoint;

                            //Inicialização das posições em Z para nova linha
                            if (z == 0)
                                points.Add(new PointD3D(z: NonEngravingZ));

                            foreach (PathSegment ps in pf.Segments)
                            {
                                //Engravando linha reta
                                if (ps is PolyLineSegment)
                                {
                                    // Moves to the segment start at the current height, then
                                    // plunges, so the cut begins exactly at lastPos.
                                    points.Add(new PointD3D(lastPos.X, lastPos.Y));
                                    points.Add(new PointD3D(z: EngravingZ));
                                    foreach (Point p in ((PolyLineSegment)ps).Points)
                                    {
                                        points.Add(new PointD3D(p.X, p.Y));
                                        lastPos = p;
                                    }
                                }

                                //Engravando curva de bezier
                                else if (ps is PolyBezierSegment)
                                {
                                    PolyBezierSegment pbs = (PolyBezierSegment)ps;

                                    Point p0 = lastPos;

                                    points.Add(new PointD3D(lastPos.X, lastPos.Y));
                                    points.Add(new PointD3D(z: EngravingZ));

                                    // Points come in groups of three (control 1, control 2, end);
                                    // a count that is not a multiple of three fails on the
                                    // indexer. Each curve's end becomes the next curve's start.
                                    for (int i = 0; i < pbs.Points.Count; i += 3)
                                    {
                                        Point cp0 = pbs.Points[i + 0];
                                        Point cp1 = pbs.Points[i + 1];
                                        Point p1 = pbs.Points[i + 2];

                                        // The returned list includes both endpoints, so p0 here
                                        // repeats the point added just above.
                                        foreach (var p in GetBezierCurvePoints(p0, p1, cp0, cp1))
                                            points.Add(new PointD3D(p.X, p.Y));

                                        lastPos = p0 = p1;
                                    }
                                }
                                else if (ps is LineSegment)
                                {
                                    LineSegment segment = (LineSegment)ps;
                                    points.Add(new PointD3D(lastPos.X, lastPos.Y));
                                    points.Add(new PointD3D(z: EngravingZ));
                                    points.Add(new PointD3D(segment.Point.X, segment.Point.Y));

                                    lastPos = segment.Point;
                                }
                                else if (ps is BezierSegment)
                                {
                                    BezierSegment segment = (BezierSegment)ps;
                                    //p0
                                    Point p0 = lastPos;
                                    //cp0
                                    Point cp0 = segment.Point1;
                                    //cp1
                                    Point cp1 = segment.Point2;
                                    //p1
                                    Point p1 = segment.Point3;

                                    points.Add(new PointD3D(p0.X, p0.Y));
                                    points.Add(new PointD3D(z: EngravingZ));

                                    // lastPos follows every sampled point and finishes on p1,
                                    // which is the last item returned.
                                    foreach (var p in GetBezierCurvePoints(p0, p1, cp0, cp1))
                                    {
                                        points.Add(new PointD3D(p.X, p.Y));
                                        lastPos = p;
                                    }
                                }
                                else
                                {
                                    // Any other segment type, such as arcs or quadratic Béziers,
                                    // stops the whole batch with an exception.
                                    throw new ArgumentException();
                                }
                            }
                        }
                    }
                }
            }

            //Subindo com o Z do brocador
            points.Add(new PointD3D(z: 0));

            return points;
        }

        /// <summary>
        /// Samples a cubic Bézier with de Casteljau's construction. The result is p0, one point per
        /// t step, then p1. With BezierPointsPerCurve = 4 that is six points, and the t = 0 sample
        /// equals p0. If BezierPointsPerCurve is 0, the step is infinite and only t = 0 is sampled.
        /// </summary>
        private List<Point> GetBezierCurvePoints(Point p0, Point p1, Point cp0, Point cp1)
        {
            //cp0 = control point 0
            //p0 = first point
            //p1 = second point

            Point a = default(Point);
            Point b = default(Point);
            Point c = default(Point);
            Point d1 = default(Point);
            Point d2 = default(Point);
            Point p = default(Point);

            double t = 0;
            List<Point> toReturn = new List<Point>();
            toReturn.Add(p0);

            for (t = 0; t < 1; t += 1 / BezierPointsPerCurve)
            {
                // First level: interpolates along the three control polygon edges.
                a.X = (1 - t) * p0.X + t * cp0.X;
                a.Y = (1 - t) * p0.Y + t * cp0.Y;

                b.X = (1 - t) * cp0.X + t * cp1.X;
                b.Y = (1 - t) * cp0.Y + t * cp1.Y;

                c.X = (1 - t) * cp1.X + t * p1.X;
                c.Y = (1 - t) * cp1.Y + t * p1.Y;

                // Second level: interpolates between the first-level points.
                d1.X = (1 - t) * a.X + t * b.X;
                d1.Y = (1 - t) * a.Y + t * b.Y;

                d2.X = (1 - t) * b.X + t * c.X;
                d2.Y = (1 - t) * b.Y + t * c.Y;

                // Final level gives the curve point at t.
                p.X = (1 - t) * d1.X + t * d2.X;
                p.Y = (1 - t) * d1.Y + t * d2.Y;

                toReturn.Add(p);
            }

            toReturn.Add(p1);

            return toReturn;
        }

        private static void LogLimits(GCodeBatch batch)
        {
        }

        /// <summary>
        /// Handlers are attached before Start is called, so events raised while starting already
        /// reach this class's subscribers.
        /// </summary>
        private void CreateController(string commPort, int baudRate)
        {
            Controller = new Controller(commPort, baudRate);
            Controller.RFIDDataReceived += Controller_OnRFIDDataReceived;
            Controller.Connected += () =>
            {
                OnControllerConnected?.Invoke();
            };
            Controller.AttemptToConnectTimeout += () =>
            {
                OnControllerTimeout?.Invoke();
            };
            Controller.Start();
        }

        /// <summary>
        /// Same wiring order as CreateController: subscribe first, then Start.
        /// </summary>
        private void CreateCNC(string commPort, int baudRate, bool cncDebug)
        {
            CNC = new CNCController(commPort, baudRate, cncDebug);
            CNC.CNCConnected += () =>
            {
                OnCNCConnected?.Invoke();
            };
            CNC.AttemptToConnectTimeout += () =>
            {
                OnCNCTimeout?.Invoke();
            };
            CNC.Start();
        }

        /// <summary>
        /// Uses EngravingZ, NonEngravingZ, EngravingThickness and BezierPointsPerCurve as they are
        /// when called. ValidatePoints and CalculateYOffset run against the tag's PrintArea, and
        /// the print methods later add the Y offsets computed here.
        /// </summary>
        public GCodeBatch GenerateBatch(Tag tagToPrint)
        {
            GCodeBatch batch = new GCodeBatch();

            // The front side is generated only for double-sided tags. An empty or blank text on
            // either side leaves that side's point list unset.
            if (tagToPrint.DoubleSided && !string.IsNullOrWhiteSpace(tagToPrint.TextToEngraveOnFront))
            {
                batch.GCodeFrontPoints = GetPoints(TextUtils.BuildGeometry(tagToPrint, true));
            }

            if (!string.IsNullOrWhiteSpace(tagToPrint.TextToEngraveOnBack))
            {
                batch.GCodeBackPoints = GetPoints(TextUtils.BuildGeometry(tagToPrint, false));
            }

            batch.ValidatePoints(tagToPrint.PrintArea);
            batch.CalculateYOffset(tagToPrint.PrintArea);
            batch.LogLimits(CK_Safe_Z, NonEngravingZ, EngravingZ);

            return batch;
        }

        /// <summary>
        /// Example: with pressure 2, EngravingZ = 10 + 2 = 12 and NonEngravingZ = 12 - 1.25 - 2 =
        /// 8.75.
        /// </summary>
        public void DefineEngravingZ(double engravingPressure)
        {
            EngravingZ = Math.Abs(CK_Safe_Z) + engravingPressure;
            NonEngravingZ = EngravingZ - CK_NonEngravingZTolerance - engravingPressure;
        }

        /// <summary>
        /// Needs MachineOperationOffset with all three coordinates set, because of .Value. An
        /// origin is replaced and offset only when the stored one is null or differs by !=; if the
        /// tag still supplies the same origin, the stored one is kept without a second subtraction.
        /// </summary>
        public void ApplyCalibration(Tag tagToPrint)
        {
            if (_backOrigin == null || _backOrigin != tagToPrint.EngravingBackOrigin)
            {
                _backOrigin = tagToPrint.EngravingBackOrigin;

                _backOrigin.Subtract(
                    MachineOperationOffset.X.Value,
                    MachineOperationOffset.Y.Value,
                    MachineOperationOffset.Z.Value
                );
            }

            if (_frontOrigin == null || _frontOrigin != tagToPrint.EngravingFrontOrigin)
            {
                _frontOrigin = tagToPrint.EngravingFrontOrigin;

                _frontOrigin.Subtract(
                    MachineOperationOffset.X.Value,
                    MachineOperationOffset.Y.Value,
                    MachineOperationOffset.Z.Value
                );
            }
        }

        #region CNC

        public void RefCNCWorkPosition()
        {
            CNC.RefWorkPosition();
        }

        public void StartCNC(string cncCOMPort, int cncBaudRate, bool cncDebug)
        {
            // Only one CNC instance is created; a second call does nothing until StopCNC clears
            // it.
            if (CNC != null)
                return;

            try
            {
                _logManager.Debug($"Inicio {nameof(StartCNC)}.");

                CreateCNC(cncCOMPort, cncBaudRate, cncDebug);

                _logManager.Debug($"Fim {nameof(StartCNC)}.");
            }
            catch
            {
                // Clears a half-built instance so that a later StartCNC can try again; the
                // original exception still propagates.
                CNC = null;

                throw;
            }
        }

        public void StopCNC()
        {
            _logManager.Debug($"Inicio {nameof(StopCNC)}.");

            if (CNC != null)
            {
                // A feed hold is sent before Stop, and CNC is then cleared so that StartCNC can
                // create it again.
                CNC.FeedHold();
                CNC.Stop();
                CNC = null;
            }

            _logManager.Debug($"Fim {nameof(StopCNC)}.");
        }

        public void EmergencyStop()
        {
            // Pauses motion through a feed hold; EmergencyResume continues it with a cycle start.
            CNC.FeedHold();
        }

        public void EmergencyResume()
        {
            CNC.CycleStart();
        }

        public void UnlockCNC()
        {
            CNC.KillAlarmLock();
        }

        public void ForceCNCPosition(PointD3D position)
        {
            // Each coordinate must have a value, because .Value throws on a null nullable.
            CNC.RefPosition(position.X.Value, position.Y.Value, position.Z.Value);
        }

        public void MoveCNC(PointD3D desiredPosition, bool waitForPosition = false)
        {
            // waitForPosition is passed through to the CNC, so callers choose whether this call
            // waits for the move.
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, desiredPosition.X, desiredPosition.Y,
                desiredPosition.Z, true, waitForPosition, false
            );
        }

        public void RunCNCHomeCycle()
        {
            CNC.RunHomeCycle();
        }

        #endregion CNC

        #region Controller

        public void StartController(string controllerCOM, int controllerBaudRate)
        {
            // Returns early if a Controller already exists; unlike StartCNC, a failure in
            // CreateController leaves whatever was assigned.
            if (Controller != null)
                return;

            _logManager.Debug($"Inicio {nameof(StartController)}.");

            CreateController(controllerCOM, controllerBaudRate);

            _logManager.Debug($"Fim {nameof(StartController)}.");
        }

        public void StopController()
        {
            _logManager.Debug($"Inicio {nameof(StopController)}.");

            if (Controller != null)
            {
                // Stopped, disposed and cleared, in that order, so that StartController can build
                // a fresh instance.
                Controller.Stop();
                Controller.Dispose();
                Controller = null;
            }

            _logManager.Debug($"Fim {nameof(StopController)}.");
        }

        public void PauseController()
        {
            // The IsPaused checks make repeated Pause or Resume calls do nothing instead of
            // resending the command.
            if (Controller != null && !Controller.IsPaused)
            {
                Controller.Pause();
                _logManager.Debug($"{nameof(Controller)} Paused.");
            }
        }

        public void ResumeController()
        {
            if (Controller != null && Controller.IsPaused)
            {
                Controller.Resume();
                _logManager.Debug($"{nameof(Controller)} Resumed.");
            }
        }

        public void DebitCard()
        {
            Controller.DebitRFID();
        }

        public void TurnProductReaderOn()
        {
            Controller.StartRFID();
        }

        public void TurnProductReaderOff()
        {
            Controller.DisableRFID();
        }

        public void ForceStepperPosition(StepperPosition newPosition)
        {
            Controller.ForceDrawerPosition(newPosition);
        }

        public void TurnDrawer90Degrees(bool clockwise = true)
        {
            if (clockwise)
                Controller.MoveMotorClockwiseHalfStep();
            else
                Controller.MoveMotorCounterClockwiseHalfStep();

            // Waits a fixed 2 s rather than polling StepperPosition as TurnDrawerToFront and
            // TurnDrawerToBack do.
            Thread.Sleep(2000);
        }

        public void TurnDrawer180Degrees(bool clockwise = true)
        {
            if (clockwise)
                Controller.MoveMotorClockwiseFullStep();
            else
                Controller.MoveMotorCounterClockwiseFullStep();

            // The full step gets twice the half step's fixed wait, 4 s.
            Thread.Sleep(4000);
        }

        public void TurnStepperPowerOn()
        {
            Controller.TurnStepperPowerOn();
        }

        public void TurnStepperPowerOff()
        {
            Controller.TurnStepperPowerOff();
        }

        public void TurnLightOn()
        {
            Controller.TurnLightOn();
        }

        public void TurnLightOff()
        {
            Controller.TurnLightOff();
        }

        public void LockDoor()
        {
            Controller.LockDoor();
        }

        public void UnlockDoor()
        {
            Controller.UnlockDoor();
        }

        public void TurnOnEletricTool()
        {
            Controller.TurnSpindlePowerOn();
        }

        public void TurnOffEletricTool()
        {
            Controller.TurnSpindlePowerOff();
        }

        public bool WaitDoorClose(int timeout = -1)
        {
            // The timeout is handed to Controller unchanged; the default here is -1.
            return Controller.WaitDoorClose(timeout);
        }

        public bool WaitDoorOpen(int timeout = -1)
        {
            return Controller.WaitDoorOpen(timeout);
        }

        #endregion Controller

        #region CNC & Controller

        public void GoGetTag(bool verifyStepperOn = true, bool waitForPosition = true)
        {
            _logManager.Debug($"Inicio {nameof(GoGetTag)}.");

            // Powers the stepper first when asked, then sends a rapid move to
            // PutRemoveTagPosition; by default the move waits for the position.
            if (verifyStepperOn && !Controller.IsStepperPowerOn)
                Controller.TurnStepperPowerOn();

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, PutRemoveTagPosition.X,
                PutRemoveTagPosition.Y, PutRemoveTagPosition.Z, true, waitForPosition, false
            );

            _logManager.Debug($"Fim {nameof(GoGetTag)}.");
        }

        public MachineInfo GetMachineInfo()
        {
            // Counters the CNC reports as null become 0.
            return new MachineInfo
            {
                SerialNumber = CNC.SerialNumber,
                JobsExecuted = CNC.JobsExecuted ?? 0,
                EngravingsStarted = CNC.EngravingsStarted ?? 0,
                EngravingsEnded = CNC.EngravingsEnded ?? 0,
                Hash = CNC.MachineHash,
                FirmwareVersion = CNC.FirmwareVersion
            };
        }

        /// <summary>
        /// Copies the point first so the caller's instance is not changed by Subtract. Example: a
        /// given (100, 50, 0) with CNC zero at (98, 49, -1) gives an offset of (2, 1, 1), which
        /// ApplyCalibration later subtracts from the tag origins.
        /// </summary>
        public void SetOffset(PointD3D machineZeroPosition)
        {
            var offset = PointD3D.Copy(machineZeroPosition);

            offset.Subtract(CNC.MachineZeroPosition);
            MachineOperationOffset = offset;
        }

        #endregion CNC & Controller

        #region Print

        /// <summary>
        /// Order: move X and Y to the origin plus FrontYOffset, move Z to origin Z - 10, call
        /// RefHomePosition, run the front points, send X 0 Y 0, call RefWorkPosition, and finally
        /// raise to IdlePosition.Z. Throws if ApplyCalibration has not stored a front origin.
        /// Example: an origin Z of 5 puts the head at -5 before the batch.
        /// </summary>
        public void PrintFrontSide(GCodeBatch batch)
        {
            var frontOrigin = _frontOrigin;

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR,
                frontOrigin.X,
                frontOrigin.Y + batch.FrontYOffset,
                default(double?),
                true
            );

            // Z moves separately, after X and Y are reached, so the head travels at its current
            // height before descending.
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR,
                default(double?),
                default(double?),
                frontOrigin.Z + CK_Safe_Z,
                true
            );

            CNC.RefHomePosition();
            CNC.ExecuteBatch(batch.GetPointsFor(Machines.PrintSide.Front));
            // Sent after the batch and before RefWorkPosition, so these zeros are read in the same
            // frame the batch ran in.
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, 0, 0, default(double?), true
            );
            CNC.RefWorkPosition();
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, default(double?), default(double?),
                IdlePosition.Z, true
            );
        }

        /// <summary>
        /// Same sequence as PrintFrontSide, using the back origin, BackYOffset and the back point
        /// list.
        /// </summary>
        public void PrintBackSide(GCodeBatch batch)
        {
            var backOrigin = _backOrigin;

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR,
                backOrigin.X,
                backOrigin.Y + batch.BackYOffset,
                default(double?),
                true
            );

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR,
                default(double?),
                default(double?),
                backOrigin.Z + CK_Safe_Z,
                true
            );

            CNC.RefHomePosition();
            CNC.ExecuteBatch(batch.GetPointsFor(Machines.PrintSide.Back));
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, 0, 0, default(double?), true
            );
            CNC.RefWorkPosition();
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, default(double?), default(double?),
                IdlePosition.Z, true
            );
        }

        /// <summary>
        /// Both counter calls are internal, for callers that mark the start and end of a print job.
        /// </summary>
        internal void RegisterPrintStart()
        {
            CNC.IncrementStartCounter();
        }

        internal void RegisterPrintEnd()
        {
            CNC.IncrementEndCounter();
        }

        #endregion Print

        #region GoTo

        /// <summary>
        /// Moves only X and Y; IdlePosition.Z is applied at the end of each print method.
        /// </summary>
        public void GoToIdlePosition(bool verifyStepperOn = true)
        {
            _logManager.Debug($"Inicio {nameof(GoToIdlePosition)}.");

            if (verifyStepperOn && !Controller.IsStepperPowerOn)
                Controller.TurnStepperPowerOn();

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, IdlePosition.X, IdlePosition.Y,
                default(double?), true
            );

            _logManager.Debug($"Fim {nameof(GoToIdlePosition)}.");
        }

        public void TurnDrawerToFront()
        {
            // Unknown returns without moving, so the drawer must be given a known position (for
            // example with ForceStepperPosition) before turning.
            if (StepperPosition == StepperPosition.Front || StepperPosition == StepperPosition.Unknown)
                return;

            if (StepperPosition == StepperPosition.Back)
            {
                // From Back, the head first goes to TurnDrawer180Position, then one
                // counterclockwise half step brings the drawer to Middle.
                CNC.ExecuteCommand(
                    CNCUtils.GCodeCommands.G0_RAPIDLINEAR, TurnDrawer180Position.X,
                    TurnDrawer180Position.Y, TurnDrawer180Position.Z, true
                );

                Controller.MoveMotorCounterClockwiseHalfStep();
                // Blocks the calling thread until the Controller reports Middle, polling every 10
                // ms with no upper bound.
                while (Controller.StepperPosition != StepperPosition.Middle)
                    Thread.Sleep(CK_WaitDrawer);

                _logManager.InfoFormat(
                    "Gaveta mudou de posição para: {0}",
                    StepperPosition.Middle
                    );
            }

            // The last leg always runs from Middle: the head goes to TurnDrawer90Position, then
            // one more half step brings the drawer to Front.
            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, TurnDrawer90Position.X,
                TurnDrawer90Position.Y, TurnDrawer90Position.Z, true
            );

            Controller.MoveMotorCounterClockwiseHalfStep();
            while (Controller.StepperPosition != StepperPosition.Front)
                Thread.Sleep(CK_WaitDrawer);

            _logManager.InfoFormat("Gaveta mudou de posição para: {0}", StepperPosition.Front);
        }

        public void TurnDrawerToBack()
        {
            // Mirrors TurnDrawerToFront with clockwise half steps: Front goes to Middle at
            // TurnDrawer90Position, then Middle goes to Back at TurnDrawer180Position.
            if (StepperPosition == StepperPosition.Back ||
                StepperPosition == StepperPosition.Unknown)
            {
                return;
            }

            if (StepperPosition == StepperPosition.Front)
            {
                CNC.ExecuteCommand(
                    CNCUtils.GCodeCommands.G0_RAPIDLINEAR, TurnDrawer90Position.X,
                    TurnDrawer90Position.Y, TurnDrawer90Position.Z, true
                );

                Controller.MoveMotorClockwiseHalfStep();
                while (Controller.StepperPosition != StepperPosition.Middle)
                    Thread.Sleep(CK_WaitDrawer);

                _logManager.InfoFormat(
                    "Gaveta mudou de posição para: {0}",
                    StepperPosition.Middle
                );
            }

            CNC.ExecuteCommand(
                CNCUtils.GCodeCommands.G0_RAPIDLINEAR, TurnDrawer180Position.X,
                TurnDrawer180Position.Y, TurnDrawer180Position.Z, true
            );

            Controller.MoveMotorClockwiseHalfStep();
            // Same unbounded 10 ms polling as the earlier wait, this time for Back.
            while (Controller.StepperPosition != StepperPosition.Back)
                Thread.Sleep(CK_WaitDrawer);

            _logManager.InfoFormat("Gaveta mudou de posição para: {0}", StepperPosition.Back);
        }

        public void SendToOpenDoorPosition()
        {
            // GoGetTag runs its own stepper check as well, so this one only guarantees power
            // before the call.
            if (!Controller.IsStepperPowerOn)
                Controller.TurnStepperPowerOn();

            GoGetTag();
        }

        /// <summary>
        /// The door is unlocked only after GoGetTag returns, and by default that call waits for the
        /// head to reach PutRemoveTagPosition.
        /// </summary>
        public void PrepareToOpenDoor()
        {
            _logManager.Debug($"Inicio {nameof(PrepareToOpenDoor)}.");

            if (!Controller.IsStepperPowerOn)
                Controller.TurnStepperPowerOn();

            GoGetTag();

            Controller.UnlockDoor();

            _logManager.Debug($"Fim {nameof(PrepareToOpenDoor)}.");
        }

        public void WaitDoorCloseAndLock()
        {
            _logManager.Debug($"Inicio {nameof(WaitDoorCloseAndLock)}.");

            // Uses Controller's default timeout; LockDoor follows as soon as WaitDoorClose
            // returns, whatever it returns.
            Controller.WaitDoorClose();
            Controller.LockDoor();

            _logManager.Debug($"Fim {nameof(WaitDoorCloseAndLock)}.");
        }

        public void TurnOff()
        {
            _logManager.Debug($"Inicio {nameof(TurnOff)}.");

            // GoToIdlePosition does not wait for the move, so WaitForPositioning holds until
            // motion ends before stepper power is cut.
            GoToIdlePosition();
            CNC.WaitForPositioning();
            Controller.TurnStepperPowerOff();

            _logManager.Debug($"Fim {nameof(TurnOff)}.");
        }

        #endregion GoTo

        #region Events

        /// <summary>
        /// Relays every card read by the Controller to OnProductReceived subscribers.
        /// </summary>
        private void Controller_OnRFIDDataReceived(CardInfo info)
        {
            OnProductReceived?.Invoke(info);
        }

        #endregion Events

        #region IDisposable

        /// <summary>
        /// Stops the Controller, then the CNC; both Stop methods skip a null device, so Dispose can
        /// be called more than once.
        /// </summary>
        public void Dispose()
        {
            StopController();
            StopCNC();
        }

        #endregion IDisposable
    }
}
