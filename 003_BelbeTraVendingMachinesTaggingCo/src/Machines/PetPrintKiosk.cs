/*
 * Drives a kiosk engraving machine through its TagPrinter. StartupRoutine connects the controller
 * and the CNC, positions and homes the hardware, and stores the engraving parameters that later
 * calls use. GenerateBatch turns a Tag into a GCodeBatch using the pressure saved at startup.
 * Print engraves the back side, then turns the drawer and engraves the front. Connection state
 * passes between the printer's event handlers and a polling loop through volatile flags.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines {
    public class PetPrintKiosk : MachineBase, IPetPrintMachine {

        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by either timeout handler. It ends the connection wait in StartupRoutine.
        /// </summary>
        private volatile bool _timeout;

        /// <summary>
        /// Passed to TagPrinter.SetOffset before the home cycle. The CK_*_ZeroMachine constants
        /// hold the same numbers.
        /// </summary>
        private static readonly CNC.PointD3D _machineZeroPosition = new CNC.PointD3D(-66.316, -92.781, -16.606);

        private const int CK_WaitTime = 50;

        private const double CK_X_ZeroMachine = -66.316;
        private const double CK_Y_ZeroMachine = -92.781;
        private const double CK_Z_ZeroMachine = 0.0 + -16.606;

        private const double CK_Engraving_Z = 5;
        private const double CK_Non_Engraving_Z = 1;

        /// <summary>
        /// The capability flags below are fixed for this machine. Only IsVirtual is false.
        /// </summary>
        public bool AutoIdentifyProduct {
            get {
                return true;
            }
        }

        public bool HasDrawer {
            get {
                return true;
            }
        }

        public bool HasLight {
            get {
                return true;
            }
        }

        public bool HasController {
            get {
                return true;
            }
        }

        public bool HasCNCController {
            get {
                return true;
            }
        }

        public bool DoSurveyAfterFinished {
            get {
                return true;
            }
        }

        public bool AutoTurnTagToBack {
            get {
                return true;
            }
        }

        public bool LogCard {
            get {
                return true;
            }
        }

        public bool LogCommands {
            get {
                return true;
            }
        }

        public bool IsVirtual {
            get {
                return false;
            }
        }

        public bool HasCalibration {
            get {
                return true;
            }
        }

        public CNC.PointD3D MachineZeroPosition {
            get {
                return _machineZeroPosition;
            }
        }

        /// <summary>
        /// Stays 0 until StartupRoutine completes, so a GenerateBatch call made before startup
        /// passes 0 to DefineEngravingZ.
        /// </summary>
        public double EngravingPressure { get; private set; }
        public double Engraving_Z { get { return 5; } }
        public double NonEngraving_Z { get { return 1; } }

        /// <summary>
        /// Cleared by the connected handlers, or at once when that link is already up. They are
        /// volatile so the polling loop sees the handlers' writes.
        /// </summary>
        private volatile bool _waitSystemConnect = true;
        private volatile bool _waitCNCConnect = true;

        public PetPrintKiosk(TagPrinter printer) : base(MachineType.PetPrintKiosk, printer) {
        }

        public void StartupRoutine(StartupParameters parameters) {
            // Reset so that state left by an earlier run cannot end the wait at once.
            _timeout = false;
            _waitSystemConnect = true;
            _waitCNCConnect = true;

            TagPrinter.PutRemoveTagPosition = SpecificMachineSettings.SettingAsPointD3D("PutRemoveTagPosition");
            TagPrinter.TurnDrawer90Position = SpecificMachineSettings.SettingAsPointD3D("TurnDrawer90Position");
            TagPrinter.TurnDrawer180Position = SpecificMachineSettings.SettingAsPointD3D("TurnDrawer180Position");
            TagPrinter.IdlePosition = SpecificMachineSettings.SettingAsPointD3D("IdlePosition");

            // Handlers are attached before StartController so that a connection or timeout event
            // raised during the start is not missed.
            if (!TagPrinter.IsControllerConnected) {
                TagPrinter.OnControllerConnected += () => {
                    _waitSystemConnect = false;
                    _logManager.Debug("Controller Conectado.");
                };
                TagPrinter.OnControllerTimeout += () => {
                    _timeout = true;
                    _logManager.Debug("Controller - Timeout na conexão.");
                };
                TagPrinter.StartController(parameters.ControllerComPort, parameters.ControllerBaudRate);
            } else {
                _waitSystemConnect = false;
            }

            if (!TagPrinter.IsCNCConnected) {
                TagPrinter.OnCNCConnected += () => {
                    _waitCNCConnect = false;
                    _logManager.Debug("CNC Conectado.");
                };
                TagPrinter.OnCNCTimeout += () => {
                    _timeout = true;
                    _logManager.Debug("CNC - Timeout na conexão.");
                };
                TagPrinter.StartCNC(parameters.CNCComPort, parameters.CNCBaudRate, parameters.CNCDebug);
            } else {
                _waitCNCConnect = false;
            }

            // Polls every 50 ms. It stops when both links are up or a timeout event fires, and it
            // has no other limit.
            do {
                Thread.Sleep(CK_WaitTime);
                if (!_waitSystemConnect && !_waitCNCConnect) {
                    break;
                }
            } while (!_timeout);

            // On timeout the method returns without throwing and before any power or motion step.
            if (_timeout) {
                return;
            }

            TagPrinter.TurnStepperPowerOn();

            if (TagPrinter.StepperPosition == StepperPosition.Home) {
                TagPrinter.ForceStepperPosition(StepperPosition.Front);
            }

            // A drawer left in the middle is freed: the current CNC spot becomes zero, the head
            // backs off along Y by DrawerTurnTolerance.Value, and the drawer turns 90 degrees.
            // With a tolerance of 2.5 the move goes to (0, -2.5, 0), and a missing setting gives a
            // move to 0.
            if (TagPrinter.StepperPosition == StepperPosition.Middle) {
                TagPrinter.UnlockCNC();
                TagPrinter.ForceCNCPosition(CNC.PointD3D.Zero);

                TagPrinter.MoveCNC(new CNC.PointD3D(0, (SpecificMachineSettings.SettingAs<double>("DrawerTurnTolerance.Value") * -1), 0), true);
                TagPrinter.TurnDrawer90Degrees(true);
            }

            EngravingPressure = parameters.EngravingPressure.Value;
            TagPrinter.BezierPointsPerCurve = parameters.BezierPointsPerCurve.Value;
            TagPrinter.EngravingThickness = parameters.EngravingThickness.Value;

            TagPrinter.EngravingZ = Engraving_Z;
            TagPrinter.NonEngravingZ = NonEngraving_Z;
            TagPrinter.SetOffset(MachineZeroPosition);

            TagPrinter.RunCNCHomeCycle();

            // After homing, a drawer left on its back side is turned to the front before the door
            // opens and stepper power is cut.
            if (TagPrinter.StepperPosition == StepperPosition.Back) {
                TagPrinter.TurnDrawerToFront();
            }

            TagPrinter.SendToOpenDoorPosition();
            TagPrinter.TurnStepperPowerOff();
        }

        public void TurnOff() {
            // Blocks until the door is closed and locked, then switches off the printer and the
            // light.
            TagPrinter.WaitDoorCloseAndLock();
            TagPrinter.TurnOff();
            TagPrinter.TurnLightOff();
        }

        public void Print(Tag currentTag, GCodeBatch batch, PrintSide sideToPrint = PrintSide.Both) {
            DateTime start = DateTime.Now;
            // The back side is engraved first. The tool stays on when front points follow, so it
            // keeps running while the drawer turns to the front.
            if (batch.HasBackPoints) {
                TagPrinter.TurnDrawerToBack();
                TagPrinter.TurnOnEletricTool();
                TagPrinter.PrintBackSide(batch);

                if (!batch.HasFrontPoints) {
                    TagPrinter.TurnOffEletricTool();
                }
            }

            // The drawer always returns to the front, even for a batch with no points at all.
            TagPrinter.TurnDrawerToFront();
            if (batch.HasFrontPoints) {
                TagPrinter.TurnOnEletricTool();
                TagPrinter.PrintFrontSide(batch);
                TagPrinter.TurnOffEletricTool();
            }
            // Adds rather than sets: the elapsed seconds of this call, back plus front, accumulate
            // on the batch.
            batch.TimeToPrint += DateTime.Now.Subtract(start).TotalSeconds;

        }

        public GCodeBatch GenerateBatch(Tag currentTag) {
            // The pressure-derived Z and the tag's calibration are applied on the printer before
            // it builds the batch.
            TagPrinter.DefineEngravingZ(EngravingPressure);
            TagPrinter.ApplyCalibration(currentTag);
            GCodeBatch batch = TagPrinter.GenerateBatch(currentTag);
            batch.InvertBack = true;
            return batch;
        }

        public void BeforePrint() {
            TagPrinter.RegisterPrintStart();
        }

        public void AfterPrint() {
            TagPrinter.RegisterPrintEnd();
        }
    }
}
