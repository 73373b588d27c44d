/*
 * Sends a power-down request with a 2000 ms timeout. Its 4-byte payload is the power confirm code,
 * a zero, and the shutdown delay split by GetByte(0) then GetByte(1).
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using Common;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class PowerOffCommand : AbstractCommandProvider
    {
        public PowerOffCommand(int shutdownDelaySeconds, Action<CommandResults> callback)
            : base(HardwareCommands.BOOT_POWER_DOWN_COMMAND, callback, true, 2000)
        {
            var delayLo = shutdownDelaySeconds.GetByte(0);
            var delayHi = shutdownDelaySeconds.GetByte(1);
            mPayload = new byte[] {(byte)RebootPowerConfirm.Power, 0, delayLo, delayHi};
        }
    }
}
