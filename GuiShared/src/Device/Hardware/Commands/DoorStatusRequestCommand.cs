/*
 * Defines the door status query, passing the base its command code, optional callback, success
 * logging and timeout.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    /// <summary>
    /// Empty-payload query that expects a reply within 2000 ms.
    /// </summary>
    public class DoorStatusRequestCommand : AbstractCommandProvider
    {
        public DoorStatusRequestCommand(Action<CommandResults> callback = null)
            : base(HardwareCommands.GET_DOOR_STATUS_COMMAND, callback, logSuccessResponse: true, timeoutMillisecs: 2000)
        {
            // The query carries no data, so the payload is a zero-length array.
            mPayload = new byte[0];
        }
    }
}
