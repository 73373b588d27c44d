using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    /// <summary>
    /// Switches between boot and application mode when byte 0 is the reboot confirm byte. No
    /// answer follows: the switch re-initialises the PC link, which the PC takes as the reply.
    /// </summary>
    public class BootLoaderExecuteHandler : ICommandHandler
    {
        private readonly Action mBootModeExecute;
        private bool mIsConfirmed;

        public bool BootModeSupport => true;

        public BootLoaderExecuteHandler(Action bootModeExecute)
        {
            mBootModeExecute = bootModeExecute;
        }

        public void ProcessData(byte[] data)
        {
            mIsConfirmed = (data[0] == (byte)RebootPowerConfirm.Reboot);
        }

        public string LogData()
        {
            return $"{nameof(mIsConfirmed)}={mIsConfirmed}";
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            if (mIsConfirmed)
            {
                mBootModeExecute?.Invoke();
            }
            else
            {
                new ResponseHandler(HardwareResponseCodes.BadData).Respond(sendMessage);
            }
        }
    }
}
