using System;

namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// A link that carries HardwareCommands messages between the PC and the board.
    /// </summary>
    public interface ICommandExchanger : IDisposable
    {
        bool Connected { get; }

        event Action<HardwareCommands, byte[]> MessageReceived;

        event Action<ICommandExchanger, bool> ConnectionChangedEvent;

        void StartConnecting();

        void CommandSend(HardwareCommands command, byte[] data);
    }
}
