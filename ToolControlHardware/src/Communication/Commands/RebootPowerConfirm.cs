namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Byte 0 of the reboot and power-down commands, which the board checks before acting.
    /// </summary>
    public enum RebootPowerConfirm
    {
        Reboot = 0xA3,
        /// <summary>
        /// Power-down is SetPowerState, whose byte 0 names the peripheral to switch.
        /// </summary>
        Power = (int)PeripheralIds.PC_Motherboard,
    }
}
