namespace ToolControlHardware.Batteries
{
    public static class BatteryChargerDisabledFlagsExtensions
    {
        /// <summary>
        /// Charger numbers start at 1, e.g. 2 gives ExternalCharger02.
        /// </summary>
        public static BatteryChargerDisabledFlags GetFlagForChargerIndex(this int chargerNumber)
        {
            return (BatteryChargerDisabledFlags)(1 << (chargerNumber - 1));
        }

        public static bool IsChargerDisabled(this BatteryChargerDisabledFlags flags, int chargerNumber)
        {
            return flags.HasFlag(chargerNumber.GetFlagForChargerIndex());
        }

        /// <summary>
        /// External slots 1-2 are on charger 1, 3-4 on charger 2 and 5-6 on charger 3.
        /// </summary>
        public static bool IsExternalBatteryDisabled(this BatteryChargerDisabledFlags flags, int slot)
        {
            return flags.IsChargerDisabled((slot + 1) / 2);
        }
    }
}
