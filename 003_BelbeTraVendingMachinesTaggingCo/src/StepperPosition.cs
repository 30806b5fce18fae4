using System.ComponentModel;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    /// <summary>
    /// Middle 0xC0 is Front 0x40 combined with Back 0x80; None is 0. Home 0x20 is the drawer at its
    /// home switch; Unknown is never sent by the controller, it is the value before its first status.
    /// </summary>
    public enum StepperPosition
    {
        [Description("None")]
        None = 0x00,
        [Description("Front")]
        Front = 0x40,
        [Description("Middle")]
        Middle = 0xC0,
        [Description("Back")]
        Back = 0x80,
        [Description("Home")]
        Home = 0x20,
        [Description("Unknown")]
        Unknown = -1,
    }
}
