/*
 * Drives the PetPrint Lite engraver, which has a CNC link but no controller, drawer or light.
 * StartupRoutine connects to the CNC and waits for TagPrinter's connected or timeout event. It
 * then homes the machine, copies the engraving settings into TagPrinter, sets the zero offset and
 * moves to the idle position. GenerateBatch applies the stored pressure and the tag's calibration
 * before building G-code. Print sends each side that both the batch and the requested PrintSide
 * allow, adding the elapsed seconds to the batch.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Timers;
using log4net;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core.Exceptions;
using BelbeTra.VendingMachines.Tagging.Core.Utils;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines
{
    public class PetPrintLite : MachineBase, IPetPrintMachine
    {
        #region Properties

        public bool AutoIdentifyProduct => false;
        public bool HasDrawer => false;
        public bool HasLight => false;
        public bool HasController => false;
        public bool DoSurveyAfterFinished => true;
        public bool AutoTurnTagToBack => false;
        public bool LogCard => true;
        public bool LogCommands => true;
        public bool HasCNCController => true;
        public bool IsVirtual => false;
        public bool HasCalibration => true;
        public PointD3D MachineZeroPosition => _machineZeroPosition;
        /// <summary>
        /// Assigned from the startup parameters only after homing and read by GenerateBatch. It
        /// stays 0 if the CNC connection timed out. Engraving_Z and NonEngraving_Z are 0 on this
        /// model; the depth comes from DefineEngravingZ with this pressure.
        /// </summary>
        public Double EngravingPressure { get; private set; }
        public Double Engraving_Z => 0;
        public Double NonEngraving_Z => 0;

        #endregion

        #region VAR

        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Written by TagPrinter event handlers and polled by the wait loop in StartMachine;
        /// volatile makes each poll read the current value.
        /// </summary>
        private volatile Boolean _timeout = false;
        private volatile Boolean _waitCNCConnect = true;

        private const Int32 CK_WaitTime = 50;
        /// <summary>
        /// Message of the MachineNotConnectedException raised when startup fails with an
        /// IOException.
        /// </summary>
        private const String CK_PrinterNotConnected = "Aparentemente sua máquina Pet Print não está ligada ao computador.\nLigue o cabo da mesma ao computador e pressione OK para prosseguir.";
        private const Double CK_X_ZeroMachine = -50;
        private const Double CK_Y_ZeroMachine = -42;
        private const Double CK_Z_ZeroMachine = -15;
        /// <summary>
        /// Offset of (-50, -42, -15), applied with SetOffset after homing.
        /// </summary>
        private static readonly PointD3D _machineZeroPosition = new PointD3D(x: CK_X_ZeroMachine, y: CK_Y_ZeroMachine, z: CK_Z_ZeroMachine);

        #endregion

        public PetPrintLite(TagPrinter printer) : base(MachineType.PetPrintLite, printer)
        {

        }

        /// <summary>
        /// Lets another MachineType reuse this startup and print sequence under its own type value.
        /// </summary>
        public PetPrintLite(MachineType type, TagPrinter printer) : base(type, printer)
        {

        }


        public void StartupRoutine(StartupParameters parameters)
        {
            try
            {
                StartMachine(parameters);
            }
            catch (System.IO.IOException e)
            {
                // Only IOException is wrapped, with the original kept as the inner exception; any
                // other exception propagates unchanged.
                throw new MachineNotConnectedException(CK_PrinterNotConnected, e);
            }
        }

        /// <summary>
        /// Startup routine 
        /// </summary>
        /// <param name="parameters">The startup parameters, including the CNC port and baud rate</param>
        private void StartMachine(StartupParameters parameters)
        {
            // Cleared on each start so a timeout or a connection from an earlier attempt does not
            // end this wait.
            _timeout = false;
            _waitCNCConnect = true;
            // When the CNC is already connected, no handlers are added and the loop below exits
            // after a single 50 ms pause.
            if (!TagPrinter.IsCNCConnected)
            {
                // Handlers are attached before StartCNC, so a connect or timeout event raised
                // while the connection starts still ends the wait.
                TagPrinter.OnCNCConnected += () =>
                {
                    _waitCNCConnect = false;
                    _logManager.Debug("CNC - Connected.");
                };

                TagPrinter.OnCNCTimeout += () =>
                {
                    _timeout = true;
                    _logManager.Debug("CNC - Connection Timeout.");
                };

                TagPrinter.StartCNC(parameters.CNCComPort, parameters.CNCBaudRate, parameters.CNCDebug);
            }
            else
            {
                _waitCNCConnect = false;
            }
            // Polls every 50 ms with no time limit of its own, so only the connected or timeout
            // event ends the loop.
            do
            {
                Thread.Sleep(CK_WaitTime);
            } while (_waitCNCConnect && !_timeout);

            // A timeout ends startup without an error and without homing, so the pressure, printer
            // settings, offset and idle position are left unset.
            if (_timeout)
                return;

            //First Homing sequence 
            TagPrinter.RunCNCHomeCycle();

            EngravingPressure = parameters.EngravingPressure.Value;

            //Set printer parameters
            TagPrinter.BezierPointsPerCurve = parameters.BezierPointsPerCurve.Value;
            TagPrinter.EngravingThickness = parameters.EngravingThickness.Value;
            // Both positions are read from the machine-specific settings under these keys, not
            // from the startup parameters.
            TagPrinter.IdlePosition = SpecificMachineSettings.SettingAsPointD3D("IdlePosition");
            TagPrinter.PutRemoveTagPosition = SpecificMachineSettings.SettingAsPointD3D("PutRemoveTagPosition");

            //Set up or base zero position
            TagPrinter.SetOffset(MachineZeroPosition);

            //Go to Idle position
            TagPrinter.GoToIdlePosition(false);
        }

        public void BeforePrint()
        {
            TagPrinter.RegisterPrintStart();
        }

        public void AfterPrint()
        {
            TagPrinter.RegisterPrintEnd();
        }

        public void TurnOff()
        {
            //NOP
        }

        public void Print(Tag currentTag, GCodeBatch batch, PrintSide sideToPrint)
        {
            // A side prints only if the batch has points for it and its bit is set in sideToPrint.
            // Example: Back (1) & Front (2) is 0, so printFront is false; Both (3) & Front (2) is
            // 2, so it is true.
            Boolean printFront = batch.HasFrontPoints && (sideToPrint & PrintSide.Front) == PrintSide.Front;
            Boolean printBack = batch.HasBackPoints && (sideToPrint & PrintSide.Back) == PrintSide.Back;
            DateTime init = DateTime.Now;

            // When both sides apply, the front is engraved before the back.
            if (printFront)
            {
                //Printing Front side
                TagPrinter.PrintFrontSide(batch);
            }
            if (printBack)
            {
                //Printing Back side
                TagPrinter.PrintBackSide(batch);
            }

            // Adds instead of assigning, so printing front and back in separate calls sums both
            // durations, in seconds, on the same batch.
            batch.TimeToPrint += DateTime.Now.Subtract(init).TotalSeconds;
        }

        public GCodeBatch GenerateBatch(Tag currentTag)
        {
            // The depth and this tag's calibration are applied to TagPrinter before it builds the
            // batch; EngravingPressure must already be set by a completed StartupRoutine.
            TagPrinter.DefineEngravingZ(EngravingPressure);
            TagPrinter.ApplyCalibration(currentTag);
            return TagPrinter.GenerateBatch(currentTag);
        }
    }
}
