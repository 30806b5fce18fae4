using System.ComponentModel;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    /// <summary>
    /// Middle 0xC0 is Front 0x40 combined with Back 0x80; None is 0.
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
    }
}
