/*
 * Maps an LED number and colour to a GPIO pin and sets its intensity from 0 to 100. Each LED owns
 * two adjacent pins: 0 uses 11/12, 1 uses 9/10, 2 uses 7/8, and 3 uses 5/6.
 */
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class SetLedCommand : AbstractCfa835Command
    {
        /// <summary>
        /// The operating and low-power intensities are both 10, so entering low power does not dim
        /// the LEDs.
        /// </summary>
        public const int OPERATING_LED_BRIGHTNESS = 10;
        public const int LOW_POWER_LED_BRIGHTNESS = 10;
        public const int OFF_LED_BRIGHTNESS = 0;

        public SetLedCommand(int ledNumber, bool isRedLed, byte intensity, Action<CommandResults> callback = null) :
            base(CFA835Commands.GpioPinLevels, 2, callback)
        {
            if (ledNumber < 0 || ledNumber > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(ledNumber), ledNumber, $"0-3 is valid range");
            }

            if (intensity > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(intensity), intensity, $"0-100 is valid range");
            }

            byte GpioIndex = 0;
            switch (ledNumber)
            {
                case 0: GpioIndex = 11; break;
                case 1: GpioIndex = 9; break;                    
                case 2: GpioIndex = 7; break;
                case 3: GpioIndex = 5; break;
            }

            if (isRedLed)
            {
                // The red channel is the pin one above the base pin. For example, LED 2 red is pin
                // 8, while LED 0 non-red is pin 11.
                GpioIndex++;
            }

            mPayload[2] = GpioIndex;
            mPayload[3] = intensity;
        }
    }
}
