using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.Mediator
{
    /// <summary>
    /// Byte 0 is the new SystemModes value. The answer is sent when the mode change reports its
    /// result, which may be later and on another thread.
    /// </summary>
    public class SetSystemModeHandler : ICommandHandler
    {
        private readonly Action<SystemModes, Action<HardwareResponseCodes>> mChangeSystemMode;
        private SystemModes mMode;

        public bool BootModeSupport => false;

        public SetSystemModeHandler(Action<SystemModes, Action<HardwareResponseCodes>> changeSystemMode)
        {
            mChangeSystemMode = changeSystemMode;
        }

        public void ProcessData(byte[] data)
        {
            mMode = (SystemModes)data[0];
        }

        public string LogData()
        {
            return $"{nameof(mMode)}={mMode}";
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            mChangeSystemMode(mMode, result => new ResponseHandler(result).Respond(sendMessage));
        }
    }
}
