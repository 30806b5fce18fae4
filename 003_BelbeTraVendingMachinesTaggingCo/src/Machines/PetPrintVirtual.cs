/*
 * Models a machine with no hardware; IsVirtual is true and it has no CNC or controller.
 * StartupRoutine only sets the TagPrinter values that batch generation uses, and GenerateBatch
 * builds a batch as the other models do. Print, TurnOff, BeforePrint and AfterPrint do nothing, so
 * no batch is sent anywhere.
 */
using System;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core.Utils;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines
{
    public class PetPrintVirtual : MachineBase, IPetPrintMachine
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
        public bool HasCNCController => false;
        public bool IsVirtual => true;
        public bool HasCalibration => false;
        public PointD3D MachineZeroPosition => PointD3D.Zero;
        public Double Engraving_Z => 1;
        public Double NonEngraving_Z => 0;

        #endregion

        public PetPrintVirtual(TagPrinter printer) : base(MachineType.PetPrintVirtual, printer)
        {

        }


        public void StartupRoutine(StartupParameters parameters)
        {
            //Set printer parameters
            TagPrinter.BezierPointsPerCurve = parameters.BezierPointsPerCurve.Value;
            // Thickness and both heights are fixed here; only the Bezier resolution comes from the
            // startup parameters.
            TagPrinter.EngravingThickness = 1;
            TagPrinter.EngravingZ = Engraving_Z;
            TagPrinter.NonEngravingZ = NonEngraving_Z;
        }

        public void TurnOff()
        {
            //NOP
        }

        public GCodeBatch GenerateBatch(Tag currentTag)
        {
            return TagPrinter.GenerateBatch(currentTag);
        }

        /// <summary>
        /// Nothing is sent, and batch.TimeToPrint is left unchanged.
        /// </summary>
        public void Print(Tag currentTag, GCodeBatch batch, PrintSide sideToPrint = PrintSide.Both)
        {
            //NOP
        }

        public void BeforePrint()
        {

        }

        public void AfterPrint()
        {

        }
    }
}
