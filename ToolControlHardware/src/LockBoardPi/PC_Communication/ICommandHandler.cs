using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    /// <summary>
    /// Handles one command from the PC: ProcessData reads the payload, then Respond acts and
    /// sends the answer (command, payload, log text).
    /// </summary>
    public interface ICommandHandler
    {
        /// <summary>
        /// False makes the board answer NonBootMode while it is in boot mode.
        /// </summary>
        bool BootModeSupport { get; }

        void ProcessData(byte[] data);

        string LogData();

        void Respond(Action<HardwareCommands, byte[], string> sendMessage);
    }
}
