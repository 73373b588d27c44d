/*
 * Empty marker interface; implementing it requires no members at all.
 */
namespace GuiShared.Device.Hardware.Interfaces
{
    public interface IDrawerStateChangeEventProvider
    {
    }
}
