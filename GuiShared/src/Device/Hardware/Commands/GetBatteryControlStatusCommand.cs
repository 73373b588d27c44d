/*
 * Queries battery control status with an empty payload and a 2000 ms timeout; reply handling comes
 * from AbstractCommandProvider.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class GetBatteryControlStatusCommand : AbstractCommandProvider
    {
        public GetBatteryControlStatusCommand(Action<CommandResults> callback)
            : base(HardwareCommands.GET_BATTERY_CONTROL_STATUS_COMMAND, callback, true, 2000)
        {
            mPayload = new byte[0];
        }
    }
}
