/*
 * Generic command provider fixed to HardwareCommands, adding a HardwareResponseCodes Response.
 */
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Interfaces
{
    public interface IHardwareCommandProvider : IGenericCommandProvider<HardwareCommands>
    {
        HardwareResponseCodes Response { get; }
    }
}
