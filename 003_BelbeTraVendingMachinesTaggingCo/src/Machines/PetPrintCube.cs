/*
 * A PetPrintLite variant. It only passes MachineType.PetPrintCube and the printer to the base and
 * keeps all of PetPrintLite's behavior.
 */
using log4net;
using System.Reflection;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines {
    public class PetPrintCube : PetPrintLite {

        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PetPrintCube(TagPrinter printer) : base(MachineType.PetPrintCube, printer) {

        }
    }
}
