/*
 * Adds no members to IHardwareInitializer; implementing it only marks a type.
 */
using GuiShared.ViewModels;

namespace GuiShared.Device.Hardware.Interfaces
{
    public interface IHardwareInitializerExpanded : IHardwareInitializer
    {
    }
}
