/*
 * Builds a machine of the type named on the command line, starts it on the two given serial ports,
 * engraves the text on the back of one tag and records the engraving with its print time. Main
 * checks the four arguments and returns 2 on bad usage, 1 when startup or engraving throws, and 0
 * otherwise. The machine is disposed by the using block on every path out of it. Engrave runs the
 * machine's calls in a fixed order (GenerateBatch, BeforePrint, Print, AfterPrint), then writes
 * the two BDHelper records.
 */
using System;
using System.Windows.Media;
using BelbeTra.VendingMachines.Tagging.Core;
using BelbeTra.VendingMachines.Tagging.Core.Data;
using BelbeTra.VendingMachines.Tagging.Core.Machines;
using BelbeTra.VendingMachines.Tagging.Objects;

namespace TaggingExample
{
    /// <summary>
    /// Starts the machine named, engraves a text on the back of a tag and records the engraving.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            MachineType type;
            // Enum.TryParse without ignoreCase needs the exact MachineType name; it also accepts a
            // number, which reaches CreateMachine's default case when it matches no listed type.
            if (args.Length != 4 || !Enum.TryParse(args[0], out type))
            {
                Console.WriteLine("Usage: mono TaggingExample.exe <MachineType> <cncPort> <controllerPort> \"<text>\"");
                return 2;
            }

            log4net.Config.BasicConfigurator.Configure();

            // The same printer goes to whichever machine is built, and the machine is disposed
            // when the block ends, also after the catch returns 1.
            using (var machine = CreateMachine(type, new TagPrinter()))
            {
                try
                {
                    // Only the ports come from the arguments; the baud rates and all three
                    // nullable engraving values are fixed, so a machine that reads them with
                    // .Value finds them set.
                    machine.StartupRoutine(new StartupParameters
                    {
                        CNCComPort = args[1],
                        CNCBaudRate = 115200,
                        ControllerComPort = args[2],
                        ControllerBaudRate = 9600,
                        EngravingPressure = 0.5,
                        BezierPointsPerCurve = 8,
                        EngravingThickness = 1
                    });

                    Engrave(machine, args[3]);
                    // TurnOff is reached only after a successful engraving; on an exception the
                    // catch returns 1 and only disposal follows.
                    machine.TurnOff();
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                    return 1;
                }
            }

            return 0;
        }

        private static IPetPrintMachine CreateMachine(MachineType type, TagPrinter printer)
        {
            switch (type)
            {
                case MachineType.PetPrintVirtual:
                    return new PetPrintVirtual(printer);
                case MachineType.PetPrintKiosk:
                    return new PetPrintKiosk(printer);
                case MachineType.PetPrintLite:
                    return new PetPrintLite(printer);
                case MachineType.PetPrintScribber:
                    return new PetPrintScribber(printer);
                case MachineType.PetPrintCube:
                    return new PetPrintCube(printer);
                default:
                    throw new ArgumentException("No machine of type " + type);
            }
        }

        /// <summary>
        /// Kept apart from Main: Tag needs WPF, and where WPF is missing this method fails to load
        /// while Main still reports it.
        /// </summary>
        private static void Engrave(IPetPrintMachine machine, string text)
        {
            // The limits and both origins are fixed; the origins are [x,y,z] strings that Tag
            // parses into points on first use.
            var tag = new Tag(new PrintInfo
            {
                PrintAreaWidth = 30,
                PrintAreaHeight = 15,
                MaxLines = 3,
                MaxCharsPerLine = 15,
                EngravingFrontOrigin = "[10,10,0]",
                EngravingBackOrigin = "[10,10,0]"
            })
            {
                // The front text is empty and no front font is set, so only the back carries text.
                TextToEngraveOnFront = string.Empty,
                TextToEngraveOnBack = text,
                FontToEngraveOnBack = new FontFamily("Arial")
            };

            // The batch is generated once and passed to Print, so its point counts and TimeToPrint
            // describe what was printed.
            var batch = machine.GenerateBatch(tag);
            machine.BeforePrint();
            machine.Print(tag, batch);
            machine.AfterPrint();

            // The record is written only after AfterPrint returns, and its id ties the print time
            // to that same record.
            var id = BDHelper.InsertEngraving(string.Empty, string.Empty, tag.TextToEngraveOnFront, text, null, tag.FontToEngraveOnBack.Source);
            BDHelper.UpdateTimeToPrint(id, batch.TimeToPrint);

            Console.WriteLine("Front points: {0}, back points: {1}, time to print: {2:0.0} s",
                              batch.GCodeFrontPoints.Count, batch.GCodeBackPoints.Count, batch.TimeToPrint);
        }
    }
}
