/*
 * Sends SET_BOX_LOCK_COMMAND with payload 1, the same byte MoveBoxLockCommand sends to unlock,
 * with a 2000 ms default timeout.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class UnlockDoorCommand : AbstractCommandProvider
    {
        public UnlockDoorCommand(Action<CommandResults> callback, int timeoutMillisecs = 2000)
            : base(HardwareCommands.SET_BOX_LOCK_COMMAND, callback, true, timeoutMillisecs)
        {
            mPayload = new byte[] {1};
        }
    }
}
