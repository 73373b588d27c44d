/*
 * Sets battery eject mode with a single payload byte, 1 when eject mode is requested and 0
 * otherwise, and a 2000 ms timeout.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using Common;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class SetBatteryEjectModeCommand : AbstractCommandProvider
    {
        public SetBatteryEjectModeCommand(bool isEjectMode, Action<CommandResults> callback)
            : base(HardwareCommands.BATTERY_EJECT_CONTROL_COMMAND, callback, true, 2000)
        {                     
            int ejectMode = isEjectMode ? 1 : 0;
            mPayload = new byte[] { (byte)ejectMode };
        }
    }
}
