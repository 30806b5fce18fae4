/*
 * Byte codes for controller answer kinds; each has a one-letter Description, and NONE is zero.
 */
using System.ComponentModel;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    public enum ControllerAnswer : byte
    {
        [Description("P")]
        ANSWER_RFID = 0xFE,
        [Description("S")]
        ANSWER_STATUS = 0xFF,
        NONE = 0x00
    }
}
