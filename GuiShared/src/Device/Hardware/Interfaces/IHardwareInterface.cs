/*
 * Names IHwCommInterface over HardwareCommands without adding any members.
 */
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Interfaces
{
    public interface IHardwareInterface : IHwCommInterface<HardwareCommands>
    {
    }
}
