/*
 * Sends lock and unlock delays as two-byte values, each built with GetByte(0) then GetByte(1),
 * with a 2000 ms timeout.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using Common;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class SetLockDelayCommand : AbstractCommandProvider
    {
        public SetLockDelayCommand(int unlockDelay, int lockDelay, Action<CommandResults> callback)
            : base(HardwareCommands.SET_LOCK_DELAY_COMMAND, callback, true, 2000)
        {
            // Both delays must lie in 100 to 32767; anything outside throws before a payload is
            // built.
            if (unlockDelay < 100 || unlockDelay > Int16.MaxValue)
                throw new ArgumentOutOfRangeException("unlockDelay");
            if (lockDelay < 100 || lockDelay > Int16.MaxValue)
                throw new ArgumentOutOfRangeException("lockDelay");

            // The lock delay comes first, the reverse of the parameter order.
            mPayload = new byte[]
            { 
                lockDelay.GetByte(0),
                lockDelay.GetByte(1),
                unlockDelay.GetByte(0),
                unlockDelay.GetByte(1)
            };
        }
    }
}
