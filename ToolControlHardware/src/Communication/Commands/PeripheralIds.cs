namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// First byte of a health payload, and byte 0 of SetPowerState. UPS batteries and external
    /// batteries are each numbered in a row, so slot n is the first id plus n - 1.
    /// </summary>
    public enum PeripheralIds
    {
        PC_Motherboard = 0x01,
        BatteryControl = 0x20,
        BatteryUPS01 = 0x21,
        BatteryUPS02 = 0x22,
        Battery01 = 0x23,
        Battery02 = 0x24,
        Battery03 = 0x25,
        Battery04 = 0x26,
        Battery05 = 0x27,
        Battery06 = 0x28,

        UpsBattery1 = BatteryUPS01,
        UpsBattery2 = BatteryUPS02,
        Battery1 = Battery01,
        ExternalSlot1 = Battery01,
        ExternalSlot2 = Battery02,
        ExternalSlot3 = Battery03,
        ExternalSlot4 = Battery04,
        ExternalSlot5 = Battery05,
        ExternalSlot6 = Battery06,
    }
}
