/*
 * Machine models; each machine class passes one to its base constructor, and None is zero.
 */
namespace BelbeTra.VendingMachines.Tagging.Core
{
    public enum MachineType
    {
        None,
        PetPrintVirtual,
        PetPrintKiosk,
        PetPrintLite,
        PetPrintScribber,
        PetPrintCube
    }
}
