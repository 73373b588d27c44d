using System;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Interfaces
{
    /// <summary>
    /// A link to a device that sends commands of type TCmd and reports received messages and
    /// connection changes.
    /// </summary>
    public interface IHwCommInterface<TCmd> : IDisposable
    {
        event Action<TCmd, byte[]> MessageReceived;
        event Action<ICommandExchanger, bool> ConnectionChangedEvent;

        void CommandSend(TCmd command, byte[] data);
    }
}
