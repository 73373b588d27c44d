namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// ReadChargerRegister payload: circuit, target device, SMBus register. The board names come
    /// first; the others are the names of the older battery control board for the same values.
    /// </summary>
    public abstract class GetSmbRegister
    {
        public enum ChargeCircuit
        {
            ChargerUPS = 0,
            Charger01 = 1,
            Charger02 = 2,
            Charger03 = 3,

            UPS = ChargerUPS,
            A = Charger01,
            B = Charger02,
            C = Charger03,
            LeftPrimary = ChargerUPS,
            LeftBackup = Charger01,
            RightPrimary = Charger02,
            BackPanel = Charger03
        }

        /// <summary>
        /// Odd battery slots sit in slot 1 of their charger, even ones in slot 2.
        /// </summary>
        public enum SmbTargetDevices
        {
            ChargingChip = 0,
            BatterySlot1 = 1,
            BatterySlot2 = 2,

            ExternalSmbAltSlot = BatterySlot1,
            ExternalSmbMainSlot = BatterySlot2
        }
    }
}
