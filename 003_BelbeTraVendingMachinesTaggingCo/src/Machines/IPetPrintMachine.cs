/*
 * Contract shared by the PetPrint machine classes. Read-only flags tell callers which hardware a
 * model has and how to handle it, and the methods form a job cycle. In the implementations shown,
 * StartupRoutine prepares TagPrinter before GenerateBatch builds a G-code batch for a tag. Print
 * sends that batch, with BeforePrint and AfterPrint around it, and TurnOff ends the session.
 */
using System;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core.Utils;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines
{
    public interface IPetPrintMachine : IDisposable
    {
        Boolean AutoIdentifyProduct { get; }
        Boolean HasDrawer { get; }
        Boolean HasLight { get; }
        Boolean HasController { get; }
        Boolean HasCNCController { get; }
        Boolean AutoTurnTagToBack { get; }
        Boolean LogCard { get; }
        Boolean LogCommands { get; }
        TagPrinter TagPrinter { get; }
        Boolean DoSurveyAfterFinished { get; }
        Boolean IsVirtual { get; }
        MachineType Type { get; }
        Boolean HasCalibration { get; }
        PointD3D MachineZeroPosition { get; }
        Double Engraving_Z { get; }
        Double NonEngraving_Z { get; }
        
        SettingsCollection SpecificMachineSettings { get; }

        void StartupRoutine(StartupParameters parameters);
        void TurnOff();
        GCodeBatch GenerateBatch(Tag CurrentTag);
        void BeforePrint();
        /// <summary>
        /// sideToPrint defaults to Both; an implementation can still skip a side that has no points
        /// or ignore the argument.
        /// </summary>
        void Print(Tag CurrentTag, GCodeBatch batch, PrintSide sideToPrint = PrintSide.Both);
        void AfterPrint();
    }
    /// <summary>
    /// Both is Back | Front, so a test for either bit is true for Both.
    /// </summary>
    [Flags]
    public enum PrintSide
    {
        Back = 1,
        Front = 2,
        Both = Back | Front
    }
}
