/*
 * Sends SET_BOX_LOCK_COMMAND with a one-byte payload that selects lock or unlock; the timeout
 * defaults to 5000 ms.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class MoveBoxLockCommand : AbstractCommandProvider
    {
        public MoveBoxLockCommand(bool isLocked, Action<CommandResults> callback, int timeoutMillisecs = 5000)
            : base(HardwareCommands.SET_BOX_LOCK_COMMAND, callback, true, timeoutMillisecs)
        { 
            // The byte is inverted relative to the flag: locking sends 0, unlocking sends 1.
            mPayload = new byte[] {(byte) (isLocked ? 0 : 1)};
        }
    }
}
