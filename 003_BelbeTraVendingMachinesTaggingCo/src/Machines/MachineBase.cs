/*
 * Base for each machine type: it pairs a MachineType with the TagPrinter the machine owns and
 * reads that type's settings. Disposing the machine disposes the printer.
 */
using BelbeTra.VendingMachines.Tagging.Core.Utils;
using System;

namespace BelbeTra.VendingMachines.Tagging.Core.Machines {
    public class MachineBase : IDisposable {
        public Utils.SettingsCollection SpecificMachineSettings {
            get {
                // Opens the configuration again on each read. It needs a machineSettings entry
                // whose machineType matches Type.
                return SettingsUtils.MachineSettingsFor(Type).Settings;
            }
        }

        public TagPrinter TagPrinter { get; private set; }
        public MachineType Type { get; private set; }

        public MachineBase(MachineType type, TagPrinter printer) {
            Type = type;
            TagPrinter = printer;
        }

        public void Dispose() {
            if (TagPrinter != null) {
                TagPrinter.Dispose();
            }
        }
    }
}
