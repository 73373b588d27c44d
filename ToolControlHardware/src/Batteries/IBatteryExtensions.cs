namespace ToolControlHardware.Batteries
{
    /// <summary>
    /// Errors read from the gauge's ChargingStatus and SafetyStatus registers. A missing register
    /// value counts as no error.
    /// </summary>
    public static class IBatteryExtensions
    {
        // ChargingStatus: the fast charge timed out. The gauge clears it after a discharge.
        private const int CHARGE_TIMEOUT_FLAG = 0x0010;

        // SafetyStatus: pack under-voltage and cell under-voltage, the battery needs a charge.
        private const int UNDER_VOLTAGE_FLAGS = 0x0200 | 0x0080;

        public static bool HasChargeError(this int? chargingStatus)
        {
            return (chargingStatus.GetValueOrDefault() & CHARGE_TIMEOUT_FLAG) != 0;
        }

        public static bool HasSafetyError(this int? safetyStatus)
        {
            return (safetyStatus.GetValueOrDefault() & UNDER_VOLTAGE_FLAGS) != 0;
        }

        public static bool HasChargeError(this IBattery battery)
        {
            return battery.ChargingStatus.HasChargeError();
        }

        public static bool HasSafetyError(this IBattery battery)
        {
            return battery.SafetyStatus.HasSafetyError();
        }

        /// <summary>
        /// A battery that cannot charge and is already too low to discharge has failed.
        /// </summary>
        public static bool HasFailedError(this IBattery battery)
        {
            return battery.HasChargeError() && battery.HasSafetyError();
        }

        public static bool CanClearChargeErrorByDischarging(this IBattery battery, bool canDischarge)
        {
            return canDischarge && battery.HasChargeError() && !battery.HasFailedError();
        }
    }
}
