using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Interfaces
{
    /// <summary>
    /// Offered each unsolicited message from the device; returns true when it consumed it.
    /// </summary>
    public interface IHardwareMessageHandler
    {
        bool HardwareMessageHandler(HardwareCommands command, byte[] payload);
        bool ReportErrorStateHandler(ReportErrorStateErrors error);
    }
}
