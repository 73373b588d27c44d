using System;

namespace ToolControlHardware.Batteries
{
    /// <summary>
    /// External chargers 1 to 3 that are switched off; the UPS charger is never switched off.
    /// </summary>
    [Flags]
    public enum BatteryChargerDisabledFlags
    {
        None = 0,
        ExternalCharger01 = 1 << 0,
        ExternalCharger02 = 1 << 1,
        ExternalCharger03 = 1 << 2,
        All = ExternalCharger01 | ExternalCharger02 | ExternalCharger03,

        NoneDisabled = None,
        NONE = None,
        NONE_DISABLED = None
    }
}
