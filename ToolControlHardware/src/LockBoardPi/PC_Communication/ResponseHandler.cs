/*
 * Builds the ResponseCmd reply that other handlers hand their result to, as SetSystemModeHandler
 * and BootLoaderExecuteHandler do; it reads nothing from the PC payload and sends through the
 * supplied delegate.
 */
using System;
using System.Collections.Generic;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.PC_Communication
{
    /// <summary>
    /// Answers a command with ResponseCmd. Payload: byte 0 is 0, byte 1 the response code, then
    /// the data, if any.
    /// </summary>
    public class ResponseHandler : ICommandHandler
    {
        private readonly HardwareResponseCodes mResponseCode;
        private readonly byte[] mData;

        public bool BootModeSupport => true;

        public ResponseHandler(HardwareResponseCodes responseCode, byte[] data = null)
        {
            mResponseCode = responseCode;
            mData = data;
        }

        public void ProcessData(byte[] data)
        {
        }

        public string LogData()
        {
            return mResponseCode.ToString();
        }

        public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
        {
            // BadData with no data gives the payload { 0x00, 0x02 }; Success with data { 5 } gives
            // { 0x00, 0x00, 0x05 }.
            var payload = new List<byte> { 0, (byte)mResponseCode };
            // Null data sends only the two header bytes.
            if (mData != null)
            {
                payload.AddRange(mData);
            }

            sendMessage(HardwareCommands.ResponseCmd, payload.ToArray(), mResponseCode.ToString());
        }
    }
}
