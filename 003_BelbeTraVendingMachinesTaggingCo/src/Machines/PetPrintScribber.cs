/*
 * Drives the PetPrint Scribber, which uses a CNC link and a separate controller link.
 * StartupRoutine loads the tag and drawer positions from the machine settings, starts both
 * connections and waits until both report connected. It then sets the engraving heights and a zero
 * offset, and homes the carriage with the stepper powered only during homing. Print engraves only
 * the back side and records the time taken. GenerateBatch passes the tag straight to TagPrinter,
 * and TurnOff hands shutdown to TagPrinter.
 */
using System;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core.Utils;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines
{
    public class PetPrintScribber : MachineBase, IPetPrintMachine
    {
        #region Properties

        public bool AutoIdentifyProduct => false;
        public bool HasDrawer => false;
        public bool HasLight => false;
        public bool HasController => true;
        public bool HasCNCController => true;
        public bool DoSurveyAfterFinished => false;
        public bool AutoTurnTagToBack => false;
        public bool LogCard => true;
        public bool LogCommands => true;
        public bool IsVirtual => false;
        public bool HasCalibration => false;
        public PointD3D MachineZeroPosition => PointD3D.Zero;
        public Double Engraving_Z => CK_Engraving_Z;
        public Double NonEngraving_Z => CK_Non_Engraving_Z;

        #endregion

        #region VAR

        /// <summary>
        /// Cleared by the connected handlers set up in StartupRoutine and polled by its wait loop;
        /// volatile makes each poll see the handler's write.
        /// </summary>
        private volatile Boolean _waitSystemConnect = true;
        private volatile Boolean _waitCNCConnect = true;

        private const Int32 CK_WaitTime = 50;
        /// <summary>
        /// Passed to TagPrinter as EngravingZ (82) and NonEngravingZ (72) once both links are up.
        /// </summary>
        private const Double CK_Engraving_Z = 82;
        private const Double CK_Non_Engraving_Z = 72;

        #endregion

        public PetPrintScribber(TagPrinter printer) : base(MachineType.PetPrintScribber, printer)
        {

        }


        public void StartupRoutine(StartupParameters parameters)
        {
            //Set printer parameters
            TagPrinter.PutRemoveTagPosition = SpecificMachineSettings.SettingAsPointD3D("PutRemoveTagPosition");
            TagPrinter.TurnDrawer90Position = SpecificMachineSettings.SettingAsPointD3D("TurnDrawer90Position");
            TagPrinter.TurnDrawer180Position = SpecificMachineSettings.SettingAsPointD3D("TurnDrawer180Position");
            TagPrinter.IdlePosition = SpecificMachineSettings.SettingAsPointD3D("IdlePosition");

            //Event handlers assignment
            TagPrinter.OnControllerConnected += () =>
            {
                _waitSystemConnect = false;
            };
            TagPrinter.OnCNCConnected += () =>
            {
                _waitCNCConnect = false;
            };

            //Starting connections
            TagPrinter.StartCNC(parameters.CNCComPort, parameters.CNCBaudRate, parameters.CNCDebug);
            TagPrinter.StartController(parameters.ControllerComPort, parameters.ControllerBaudRate);


            //Waiting for complete connection
            do
            {
                // The wait has no timeout: it ends only after both the controller and the CNC have
                // raised their connected events.
                System.Threading.Thread.Sleep(CK_WaitTime);
            } while (_waitSystemConnect || _waitCNCConnect);

            //Set up or base zero position
            TagPrinter.NonEngravingZ = NonEngraving_Z;
            TagPrinter.EngravingZ = Engraving_Z;
            TagPrinter.SetOffset(MachineZeroPosition);

            //Carriage leveling and power off stepper motor
            TagPrinter.TurnStepperPowerOn();
            // The stepper is powered on only for the home cycle and switched off right after it.
            TagPrinter.RunCNCHomeCycle();
            TagPrinter.TurnStepperPowerOff();
        }

        public void TurnOff()
        {
            // Unlike the Lite and Virtual models, whose TurnOff does nothing, this one delegates
            // shutdown to TagPrinter.
            TagPrinter.TurnOff();
        }

        public void Print(Tag currentTag, GCodeBatch batch, PrintSide sideToPrint = PrintSide.Both)
        {
            DateTime init = DateTime.Now;
            // sideToPrint is not consulted and only back points are engraved; a batch with only
            // front points prints nothing and records a time near zero.
            if (batch.HasBackPoints)
            {
                //Printing Back side
                TagPrinter.PrintBackSide(batch);
            }
            // Assigns the elapsed seconds, replacing any earlier value on the batch, whereas
            // PetPrintLite adds to it.
            batch.TimeToPrint = DateTime.Now.Subtract(init).TotalSeconds;
        }

        public GCodeBatch GenerateBatch(Tag currentTag)
        {
            // No pressure or calibration step runs before generation; HasCalibration is false for
            // this model.
            return TagPrinter.GenerateBatch(currentTag);
        }

        public void BeforePrint()
        {

        }

        public void AfterPrint()
        {
            
        }
    }
}
