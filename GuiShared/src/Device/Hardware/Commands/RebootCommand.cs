/*
 * Defines the reboot command, sending one byte taken from the Reboot value of RebootPowerConfirm
 * with success logging turned off.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    /// <summary>
    /// No reply is expected, since the device restarts.
    /// </summary>
    public class RebootCommand : AbstractCommandProvider
    {
        /// <summary>
        /// The callback has no default here, unlike the door status query.
        /// </summary>
        public RebootCommand(Action<CommandResults> callback)
            : base(HardwareCommands.BOOT_REBOOT_COMMAND, callback, logSuccessResponse: false, timeoutMillisecs: 2000)
        {
            mPayload = new byte[] {(byte)RebootPowerConfirm.Reboot};
        }
    }
}
