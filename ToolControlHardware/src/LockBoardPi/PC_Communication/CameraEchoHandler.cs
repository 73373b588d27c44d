/*
 * Echoes a command's payload back: ProcessData keeps the received bytes, and Respond sends them
 * unchanged under a success code; the handler also reports boot mode support.
 */
using Common;

using System;

using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    public class CameraEchoHandler : ICommandHandler
    {
        byte[] mData;
        public bool BootModeSupport => true;

        public void ProcessData(byte[] data)
        {
            // Only the reference is kept. If Respond runs before any ProcessData, null goes out as
            // the payload.
            mData = data;
        }

        public string LogData()
        {
            return string.Empty;
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendCommand)
        {
            new ResponseHandler(ToolControlHardware.Communication.Commands.HardwareResponseCodes.Success, mData)
            .Respond(sendCommand);
        }
    }
}
