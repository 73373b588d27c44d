/*
 * Queries the lock state. ProcessResponse decodes the reply into a result and a locked flag.
 * Finished then passes both, with ResultsCallback, to the data callback, or, when there is no data
 * callback, reports only the result.
 */
using System;
using Common;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class GetLockStateCommand : IHardwareCommandProvider
    {
        /// <summary>
        /// Stays Timeout if Finished runs without any reply having been processed.
        /// </summary>
        private CommandResults mResult = CommandResults.Timeout;

        private Action<CommandResults, bool, Action<CommandResults>> mDataCallback;

        private bool mIsLocked = false;

        public int TimeoutMillisecs { get; set; } = 2000;

        public Action<CommandResults> ResultsCallback { get; set; }

        public HardwareResponseCodes Response { get; private set; }

        public string DeviceID { get; set; }

        public GetLockStateCommand(Action<CommandResults, bool, Action<CommandResults>> callback)
        {
            this.mDataCallback = callback;
        }

        public HardwareCommands GetHardwareCommand()
        {
            return HardwareCommands.QUERY_LOCK_STATE_COMMAND;
        }

        public byte[] GetCommandPayload()
        {
            return new byte[0];
        }

        public bool ProcessResponse(Byte[] responsePayload)
        {
            // The reply needs at least 3 bytes: byte 1 is the response code and byte 2 the lock
            // value; byte 0 is not read.
            if (responsePayload.Length < 3)
                mResult = CommandResults.Error;
            else
            {
                Response = (HardwareResponseCodes) responsePayload[1];
                if (Response == HardwareResponseCodes.Success)
                {
                    mResult = CommandResults.Success;
                    // weirdness at hardware end - 0x00 means locked
                    mIsLocked = responsePayload[2] == 0; 
                }
                else
                    mResult = CommandResults.Error;
            }

            if (mResult != CommandResults.Success)
                LogResult(responsePayload);

            // Returns true even on error; failure is carried by mResult instead.
            return true;
        }

        private void LogResult(byte[] responsePayload)
        {
            Log.Write($"{HardwareCommands.QUERY_LOCK_STATE_COMMAND}: {mResult} {mIsLocked} (payload {responsePayload.ToHexString()})");
        }

        /// <summary>
        /// The data callback and ResultsCallback are both cleared after use, so a second Finished
        /// call reports nothing.
        /// </summary>
        public void Finished()
        {
            if (mDataCallback != null)
            {
                mDataCallback?.Invoke(mResult, mIsLocked, ResultsCallback);
                mDataCallback = null;
            }
            else
            {
                ResultsCallback?.Invoke(mResult);
            }
            ResultsCallback = null;
        }
    }
}
