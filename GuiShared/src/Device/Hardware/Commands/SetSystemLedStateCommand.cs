/*
 * Switches system LEDs with a two-byte payload and a 2000 ms timeout. The first byte is 1 for on
 * and 0 for off. The second selects the group, 0x41 when isFrontLeds is true and 0x40 otherwise.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class SetSystemLedStateCommand : AbstractCommandProvider
    {
        public SetSystemLedStateCommand(bool isFrontLeds, bool isOn, Action<CommandResults> callback)
            : base(HardwareCommands.CONTROL_SYSTEM_LED_COMMAND, callback, true, 2000)
        {
            mPayload = new byte[]
            { 
                isOn  ? (byte) 0x01 : (byte) 0x00,
                isFrontLeds ? (byte) 0x41 : (byte) 0x40
            };
        }
    }
}
