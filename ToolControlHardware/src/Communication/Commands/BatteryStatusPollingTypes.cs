namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Health codes of a single battery's record, the same codes as PeripheralHealthCodes.
    /// </summary>
    public enum BatteryStatusPollingTypes
    {
        Voltage = (int)PeripheralHealthCodes.BatteryVoltage,
        Current = (int)PeripheralHealthCodes.BatteryCurrent,
        Temperature = (int)PeripheralHealthCodes.Temperature,
        ChargeLevel = (int)PeripheralHealthCodes.ChargeLevel,
        ChargeCapacity = (int)PeripheralHealthCodes.ChargeCapacity,
        ManufacturingDate = (int)PeripheralHealthCodes.ManufactureDate,
        SafetyStatus = (int)PeripheralHealthCodes.SafetyStatus,
        ChargingStatus = (int)PeripheralHealthCodes.ChargingStatus,
    }
}
