namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Which battery slots a configuration uses: UPS slot 1, UPS slot 2 and the external slots.
    /// </summary>
    public static class BatteryControlConfigExtensions
    {
        public static bool HasUPS(this BatteryControlConfig config) =>
            config is BatteryControlConfig.UPS_Only or
                BatteryControlConfig.ExternalBatteriesAndUPS or
                BatteryControlConfig.Double_UPS_Only or
                BatteryControlConfig.UpsWithSingleOccBatt;

        public static bool HasSecondUpsSlot(this BatteryControlConfig config) =>
            config == BatteryControlConfig.Double_UPS_Only;

        public static bool HasExternalBatteries(this BatteryControlConfig config) =>
            config is BatteryControlConfig.ExternalBatteriesAndUPS or BatteryControlConfig.ExternalBatteriesOnly;
    }
}
