/*
 * Abstracts the LCD module: callers send commands, receive button presses through an event,
 * request shutdown with a callback that gets a ConditionCodes result, and read the text encoding.
 */
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Hardware.Interfaces;
using System.Text;
using ToolControlSystem.Enums;

namespace KeylessEntry.Hardware.CFA835;

public interface ILcdHardware : IDisposable
{
    event Action<EmbeddedDisplayButtons> ButtonPressedEvent;
    void SendCommandToDevice(IGenericCommandProvider<CFA835Commands> command);
    void Shutdown(Action<ConditionCodes> callback);
    Encoding ByteEncoding { get; }
}
