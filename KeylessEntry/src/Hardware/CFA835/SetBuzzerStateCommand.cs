/*
 * Drives the buzzer through a GPIO level command on pin index 0, passing the duty cycle and a
 * fixed third byte of 8 unchanged.
 */
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class SetBuzzerStateCommand : AbstractCfa835Command
    {
        private const byte BUZZER_GPIO_INDEX = 0;

        public SetBuzzerStateCommand(byte dutyCycle, Action<CommandResults> callback = null) : base(CFA835Commands.GpioPinLevels, 3, callback)
        {
            mPayload[2] = BUZZER_GPIO_INDEX;            
            mPayload[3] = dutyCycle;
            mPayload[4] = 8;
        }

    }
}
