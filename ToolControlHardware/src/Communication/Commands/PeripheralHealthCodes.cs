namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Code byte of each 3-byte health record. A battery record carries the number of the smart
    /// battery register it was read from. The older names the PC side decodes come after.
    /// </summary>
    public enum PeripheralHealthCodes
    {
        ControlDisability = 0x01,
        PeripheralFirmwareVersion = 0x02,
        PeripheralExpectedClockSpeed = 0x03,
        Temperature = 0x08,
        BatteryVoltage = 0x09,
        BatteryCurrent = 0x0A,
        ChargeLevel = 0x0F,
        ChargeCapacity = 0x10,
        ManufactureDate = 0x1B,
        SerialNumber = 0x1C,
        /// <summary>
        /// Battery present (low byte) and discharging (high byte) bits, as BatteryControlStatusLowFlags.
        /// </summary>
        PeripheralStatus = 0x20,
        /// <summary>
        /// BatteryControlStatusHighFlags.
        /// </summary>
        BatteryControlStatus = 0x21,
        SafetyStatus = 0x51,
        ChargingStatus = 0x55,

        BatteryTemperature = Temperature,
        BatteryUnknownVoltage = BatteryVoltage,
        BatteryUnknownCurrent = BatteryCurrent,
        BatteryChargeError = ChargeLevel,
        BatteryChargeLevel = ChargeCapacity,
        BatteryDate = ManufactureDate,
        BatteryRunningNumber = SerialNumber,
        BatteryDefects = SafetyStatus,
        BatteryUnknown1 = ChargingStatus,
    }
}
