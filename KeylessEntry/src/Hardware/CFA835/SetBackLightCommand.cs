/*
 * Builds a command that sets the LCD and keypad backlight brightness, each limited to 0–100.
 */
using GuiShared.Device.Hardware;
using System;

namespace KeylessEntry.Hardware.CFA835
{
    internal class SetBackLightCommand : AbstractCfa835Command
    {
        private const byte MAX_BRIGHTNESS = 100;

        /// <summary>
        /// Operating brightness is 10. Both the low-power and power-down levels are 0, which means
        /// the backlight is off.
        /// </summary>
        public const int OPERATING_BRIGHTNESS = 10;
        public const int LOW_POWER_BRIGHTNESS = 0;
        public const int POWER_DOWN_BRIGHTNESS = 0;

        internal SetBackLightCommand(byte lcdBacklight, byte keypadBacklight, Action<CommandResults> callback = null) :
            base(CFA835Commands.Backlights, 2, callback)
        {
            // Values above MAX_BRIGHTNESS are rejected before any payload byte is written, so a
            // half-built command is never produced.
            if (lcdBacklight > MAX_BRIGHTNESS)
            {
                throw new ArgumentOutOfRangeException(nameof(lcdBacklight), lcdBacklight, $"valid values are 0 - {MAX_BRIGHTNESS}");
            }

            if (keypadBacklight > MAX_BRIGHTNESS)
            {
                throw new ArgumentOutOfRangeException(nameof(keypadBacklight), keypadBacklight, $"valid values are 0 - {MAX_BRIGHTNESS}");
            }
            // Packet
            // 0: LCDBacklightBrightness (0-100)
            // 1: KeypadBacklightBrightness (0-100)
            mPayload[2] = lcdBacklight;
            mPayload[3] = keypadBacklight;
        }
    }
}
