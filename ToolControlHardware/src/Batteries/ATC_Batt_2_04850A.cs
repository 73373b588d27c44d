namespace ToolControlHardware.Batteries
{
    /// <summary>
    /// The smart battery pack on the board's SMBus.
    /// </summary>
    public static class ATC_Batt_2_04850A
    {
        /// <summary>
        /// Smart battery registers. SafetyStatus and ChargingStatus are also read by writing their
        /// number to ManufacturerAccess.
        /// </summary>
        public enum Commands
        {
            ManufacturerAccess = 0x00,
            Temperature = 0x08,
            Voltage = 0x09,
            Current = 0x0A,
            ChargeLevel = 0x0F,
            ChargeCapacity = 0x10,
            ManufactureDate = 0x1B,
            SerialNumber = 0x1C,
            SafetyStatus = 0x51,
            ChargingStatus = 0x55,

            SAFETY_STATUS = SafetyStatus,
            CHARGING_STATUS = ChargingStatus
        }
    }
}
