/*
 * Byte codes for the commands a controller accepts, numbered without gaps from 0x01 to 0x17, with
 * NONE as 0x00. Each member carries a Description string. For most members it equals the member
 * name, but the SET_ and MOVE_ members drop that prefix. Code that reads the Description of
 * SET_PUBLIC_KEY therefore gets PUBLIC_KEY, not the member name. Members come in on/off or
 * enable/disable pairs that differ by one, such as LIGHT_ON 0x04 and LIGHT_OFF 0x05.
 */
using System.ComponentModel;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    public enum ControllerComand : byte
    {
        [Description("RFID_ENABLE")]
        RFID_ENABLE = 0x01,
        [Description("RFID_DISABLE")]
        RFID_DISABLE = 0x02,
        [Description("RFID_DEBT")]
        RFID_DEBT = 0x03,
        [Description("LIGHT_ON")]
        LIGHT_ON = 0x04,
        [Description("LIGHT_OFF")]
        LIGHT_OFF = 0x05,
        [Description("START_BLINK")]
        START_BLINK = 0x06,
        [Description("STOP_BLINK")]
        STOP_BLINK = 0x07,
        /// <summary>
        /// The Description omits the SET_ prefix here and for every other SET_ member below, so it
        /// differs from the member name.
        /// </summary>
        [Description("PUBLIC_KEY")]
        SET_PUBLIC_KEY = 0x08,
        [Description("SECRET_KEY")]
        SET_SECRET_KEY = 0x09,
        [Description("DOOR_LOCKER_ON")]
        SET_DOOR_LOCKER_ON = 0x0A,
        [Description("DOOR_LOCKER_OFF")]
        SET_DOOR_LOCKER_OFF = 0x0B,
        [Description("SPINDLE_POWER_ON")]
        SET_SPINDLE_POWER_ON = 0x0C,
        [Description("SPINDLE_POWER_OFF")]
        SET_SPINDLE_POWER_OFF = 0x0D,
        [Description("STEPPER_POWER_ON")]
        SET_STEPPER_POWER_ON = 0x0E,
        [Description("STEPPER_POWER_OFF")]
        SET_STEPPER_POWER_OFF = 0x0F,
        /// <summary>
        /// Full and half steps in each direction take four consecutive codes, 0x10 to 0x13; their
        /// Descriptions use the STEPPER_ prefix instead of MOVE_STEPPER_.
        /// </summary>
        [Description("STEPPER_CLOCKWISE")]
        MOVE_STEPPER_CLOCKWISE = 0x10,
        [Description("STEPPER_HALF_CLOCKWISE")]
        MOVE_STEPPER_HALF_CLOCKWISE = 0x11,
        [Description("STEPPER_COUNTERCLOCKWISE")]
        MOVE_STEPPER_COUNTERCLOCKWISE = 0x12,
        [Description("STEPPER_HALF_COUNTERCLOCKWISE")]
        MOVE_STEPPER_HALF_COUNTERCLOCKWISE = 0x13,
        /// <summary>
        /// Four consecutive codes, 0x14 to 0x17, one per forced drawer position including none.
        /// </summary>
        [Description("FORCE_DRAWER_POSITION_NONE")]
        FORCE_DRAWER_POSITION_NONE = 0x14,
        [Description("FORCE_DRAWER_POSITION_FRONT")]
        FORCE_DRAWER_POSITION_FRONT = 0x15,
        [Description("FORCE_DRAWER_POSITION_MIDDLE")]
        FORCE_DRAWER_POSITION_MIDDLE = 0x16,
        [Description("FORCE_DRAWER_POSITION_BACK")]
        FORCE_DRAWER_POSITION_BACK = 0x17,
        /// <summary>
        /// Zero is kept for NONE and has no Description, so it stays apart from every real command
        /// code.
        /// </summary>
        NONE = 0x00
    }
}
