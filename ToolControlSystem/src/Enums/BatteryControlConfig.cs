/*
 * Battery and UPS setups a device can have; BatteryControlConfigExtensions reads which UPS and
 * external slots each value uses, so an alias behaves exactly like its target there.
 */
namespace ToolControlSystem.Enums
{
    public enum BatteryControlConfig
    {
        NoBatteriesOrUPS,
        UPS_Only,
        ExternalBatteriesAndUPS,
        ExternalBatteriesOnly,
        Double_UPS_Only,
        UpsWithSingleOccBatt,
        Unknown,

        /// <summary>
        /// Every name from here on is an alias of one of the seven members above, so a switch
        /// cannot list an alias and its target together.
        /// </summary>
        None = NoBatteriesOrUPS,
        NotConfiguredOrSupported = NoBatteriesOrUPS,
        Non_Redundant_internal_batteries = UPS_Only,
        UpsBatteryOnly = UPS_Only,
        Redundant_external_and_UPS_batteries = ExternalBatteriesAndUPS,
        Redundant_internal_batteries = ExternalBatteriesOnly,
        DoubleUPS = Double_UPS_Only,
        Redundant_internal_UPS = Double_UPS_Only,
        ReadBatteryStatusViaFirearm = Double_UPS_Only
    }
}
