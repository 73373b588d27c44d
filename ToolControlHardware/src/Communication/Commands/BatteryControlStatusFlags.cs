/*
 * Gives names to the bits of two 16-bit battery control status words and converts part of the high
 * word into charger-disabled flags. Each enum lists its bits once under descriptive names and
 * again under alias names with the same values, so a status word can be tested with either set.
 * The extension method reads only bits 9 to 11 of the high word and builds a
 * BatteryChargerDisabledFlags value from them.
 */
using System;
using ToolControlHardware.Batteries;

namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Helpers for the two 16-bit battery control status words.
    /// </summary>
    public static class BatteryControlStatusFlags
    {
        /// <summary>
        /// High word layout: bits 0 to 7 are per-slot charging (six slots plus two UPS), bit 8 is
        /// AC power, bits 9 to 11 are charger disabled and bits 12 to 15 are power not good.
        /// </summary>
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
            PowerNotGoodMask = 0xF000,

            // The names the power system manager and the PC side use for the same bits.
            BatCharge1_1 = BatteryCharging01,
            BatCharge1_2 = BatteryCharging02,
            BatCharge2_1 = BatteryCharging03,
            BatCharge2_2 = BatteryCharging04,
            BatCharge3_1 = BatteryCharging05,
            BatCharge3_2 = BatteryCharging06,
            BatChargeL_1 = BatteryChargingUPS01,
            BatChargeL_2 = BatteryChargingUPS02,
            BatChargerPow = AC_PowerPresent,
            BatChargerStop_1 = ChargerDisabled01,
            BatChargerStop_2 = ChargerDisabled02,
            BatChargerStop_3 = ChargerDisabled03,
            BatPowNGood1 = PowerNotGood01,
            BatPowNGood2 = PowerNotGood02,
            BatPowNGood3 = PowerNotGood03,
            BatPowNGoodL = PowerNotGoodUPS,
            /// <summary>
            /// A second alias set reads bits 0 to 8 with other meanings; for example, 0x0001 tests
            /// as both BatteryCharging01 and SlotOneBatteryPresent, and 0x0100 as both
            /// AC_PowerPresent and BacklightPlugInDetected.
            /// </summary>
            SlotOneBatteryPresent = BatteryCharging01,
            SlotTwoBatteryPresent = BatteryCharging02,
            SlotThreeBatteryPresent = BatteryCharging03,
            SlotFourBatteryPresent = BatteryCharging04,
            SlotFiveBatteryPresent = BatteryCharging05,
            SlotSixBatteryPresent = BatteryCharging06,
            HealthButtonStatus = BatteryChargingUPS01,
            KISHealthButtonStatus = BatteryChargingUPS02,
            BacklightPlugInDetected = AC_PowerPresent,
            /// <summary>
            /// These aliases are rotated against the PowerNotGood numbering: Batt1PowerNotGood is
            /// bit 15, and Batt2 to Batt4 are bits 12 to 14.
            /// </summary>
            Batt1PowerNotGood = PowerNotGoodUPS,
            Batt2PowerNotGood = PowerNotGood01,
            Batt3PowerNotGood = PowerNotGood02,
            Batt4PowerNotGood = PowerNotGood03
        }

        /// <summary>
        /// Low word layout: bits 0 to 7 mark a battery present in each of six slots and two UPS
        /// positions, and bits 8 to 15 mark the same positions discharging.
        /// </summary>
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

            // The names the power system manager uses for the same bits.
            Bat1_1Status = BatteryPresent01,
            Bat1_2Status = BatteryPresent02,
            Bat2_1Status = BatteryPresent03,
            Bat2_2Status = BatteryPresent04,
            Bat3_1Status = BatteryPresent05,
            Bat3_2Status = BatteryPresent06,
            BatL_1Status = BatteryPresentUPS01,
            BatL_2Status = BatteryPresentUPS02,
            /// <summary>
            /// The BySealed aliases name the discharge bits 8 to 15 in the same slot order as the
            /// presence bits.
            /// </summary>
            BatBySealed1_1BatPower = BatteryDischarge01,
            BatBySealed1_2BatPower = BatteryDischarge02,
            BatBySealed2_1BatPower = BatteryDischarge03,
            BatBySealed2_2BatPower = BatteryDischarge04,
            BatBySealed3_1BatPower = BatteryDischarge05,
            BatBySealed3_2BatPower = BatteryDischarge06,
            BatLBySealed_1BatPower = BatteryDischargeUPS01,
            BatLBySealed_2BatPower = BatteryDischargeUPS02,
        }

        /// <summary>
        /// Maps each charger-disabled bit to its external-charger flag; other bits are ignored. For
        /// example, 0x0600 gives ExternalCharger02 | ExternalCharger03.
        /// </summary>
        public static BatteryChargerDisabledFlags ToBatteryChargerDisabledFlags(this BatteryControlStatusHighFlags status)
        {
            // Starting from None means a word with none of bits 9 to 11 set, such as 0xF1FF,
            // returns None.
            BatteryChargerDisabledFlags rval = BatteryChargerDisabledFlags.None;

            // Each HasFlag call tests one bit on its own, so the three checks can yield any
            // combination; for example, 0x0A00 gives ExternalCharger01 | ExternalCharger03.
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
