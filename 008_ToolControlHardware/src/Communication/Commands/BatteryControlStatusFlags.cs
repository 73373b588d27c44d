using System;
using ToolControlHardware.Batteries;

namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Helpers for the two 16-bit battery control status words.
    /// </summary>
    public static class BatteryControlStatusFlags
    {
        [Flags]
        public enum BatteryControlStatusHighFlags
        {            
            BatteryCharging01 = 1 << 0,
            BatteryCharging02 = 1 << 1,
            BatteryCharging03 = 1 << 2,
            BatteryCharging04 = 1 << 3,
            BatteryCharging05 = 1 << 4,
            BatteryCharging06 = 1 << 5,
            BatteryChargingUPS01 = 1 << 6,
            BatteryChargingUPS02 = 1 << 7,

            AC_PowerPresent = 1 << 8,

            ChargerDisabled01 = 1 << 9,
            ChargerDisabled02 = 1 << 10,
            ChargerDisabled03 = 1 << 11,

            PowerNotGood01 = 1 << 12,
            PowerNotGood02 = 1 << 13,
            PowerNotGood03 = 1 << 14,
            PowerNotGoodUPS = 1 << 15,

            /// <summary>
            /// 0x0e00 covers bits 9 to 11, the three ChargerDisabled flags.
            /// </summary>
            ChargerDisabledMask = 0x0e00,
            /// <summary>
            /// 0xF000 covers bits 12 to 15, the four PowerNotGood flags.
            /// </summary>
            PowerNotGoodMask = 0xF000
        }

        [Flags]
        public enum BatteryControlStatusLowFlags
        {
            BatteryPresent01 = 1 << 0,
            BatteryPresent02 = 1 << 1,
            BatteryPresent03 = 1 << 2,
            BatteryPresent04 = 1 << 3,
            BatteryPresent05 = 1 << 4,
            BatteryPresent06 = 1 << 5,
            BatteryPresentUPS01 = 1 << 6,
            BatteryPresentUPS02 = 1 << 7,

            BatteryDischarge01 = 1 << 8,
            BatteryDischarge02 = 1 << 9,
            BatteryDischarge03 = 1 << 10,
            BatteryDischarge04 = 1 << 11,
            BatteryDischarge05 = 1 << 12,
            BatteryDischarge06 = 1 << 13,
            BatteryDischargeUPS01 = 1 << 14,
            BatteryDischargeUPS02 = 1 << 15,
        }

        /// <summary>
        /// Maps each charger-disabled bit to its external-charger flag; other bits are ignored. For
        /// example, 0x0600 gives ExternalCharger02 | ExternalCharger03.
        /// </summary>
        public static BatteryChargerDisabledFlags ToBatteryChargerDisabledFlags(this BatteryControlStatusHighFlags status)
        {
            BatteryChargerDisabledFlags rval = BatteryChargerDisabledFlags.None;

            if (status.HasFlag(BatteryControlStatusHighFlags.ChargerDisabled01))
            {
                rval |= BatteryChargerDisabledFlags.ExternalCharger01;
            }

            if (status.HasFlag(BatteryControlStatusHighFlags.ChargerDisabled02))
            {
                rval |= BatteryChargerDisabledFlags.ExternalCharger02;
            }

            if (status.HasFlag(BatteryControlStatusHighFlags.ChargerDisabled03))
            {
                rval |= BatteryChargerDisabledFlags.ExternalCharger03;
            }

            return rval;
        }
    }
}
