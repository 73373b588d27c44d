namespace ToolControlHardware.Batteries
{
    /// <summary>
    /// What the charger control decisions read from a battery.
    /// </summary>
    public interface IBattery
    {
        int ChargeLevel { get; }

        int ChargePercentage { get; }

        int? ChargingStatus { get; }

        int? SafetyStatus { get; }
    }
}
