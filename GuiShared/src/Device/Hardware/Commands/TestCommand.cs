/*
 * Requests reference points and decodes two dewarp tables from signed bytes in quarter units. A
 * second ProcessResponse overload lets emulators supply the tables or a failure directly. Finished
 * delivers the tables and ResultsCallback to the data callback once, or otherwise only the result.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using Common;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    class TestCommand : IHardwareCommandProvider
    {
        private CommandResults mResult = CommandResults.Timeout;

        private Action<CommandResults, double[], double[], Action<CommandResults>> mDataCallback;

        private double[] mDewarpTableX;
        private double[] mDewarpTableY;

        public int TimeoutMillisecs { get; set; } = 2000;

        public Action<CommandResults> ResultsCallback { get; set; }

        public string DeviceID { get; set; }

        public HardwareResponseCodes Response { get;private set; }
        
        public TestCommand(Action<CommandResults, double[], double[], Action<CommandResults>> callback)
        {
            this.mDataCallback = callback;
        }

        public HardwareCommands GetHardwareCommand()
        {
            return HardwareCommands.GET_REFERENCE_POINTS_COMMAND;
        }

        public byte[] GetCommandPayload()
        {
            return new byte[0];
        }

        public bool ProcessResponse(Byte[] responsePayload)
        {
            // 1570 is the 2-byte header plus 1280 X entries plus 288 Y entries; shorter replies
            // are errors.
            if (responsePayload.Length < 1570)
                mResult = CommandResults.Error;
            else
            {
                // The result starts as Error, so only a success code followed by both tables being
                // fully read yields Success.
                mResult = CommandResults.Error;
                Response = (HardwareResponseCodes) responsePayload[1];
                if (Response == HardwareResponseCodes.Success)
                {
                    mDewarpTableX = new double[1280];
                    mDewarpTableY = new double[288];
                    int pos = 2;
                    for (int i = 0; i < 1280; i++) 
                    {
                        // Each byte is read as signed and divided by 4: 0xFE gives -2, which
                        // becomes -0.5, and 0x7F gives 31.75.
                        mDewarpTableX[i] = (((sbyte)responsePayload[pos]) / 4.0);
                        pos++;
                    }
                    for (int i = 0; i < 288; i++) 
                    {
                        mDewarpTableY[i] = (((sbyte)responsePayload[pos]) / 4.0);
                        pos++;
                    }
                    mResult = CommandResults.Success;
                }
            }

            if (mResult != CommandResults.Success)
                LogResult(responsePayload);

            // Returns true regardless of outcome; the result is carried in mResult.
            return true;
        }


        /// <summary>
        /// just here to give the emulators a way to report failures.
        /// </summary>
        public bool ProcessResponse(Double[] dewarpX = null, Double[] dewarpY = null, bool success = true)
		{
            // A missing table is replaced by a zero-filled array of the normal size, so callers
            // always get arrays of length 1280 and 288. Unlike the byte overload, this one returns
            // the success flag.
            mDewarpTableX = dewarpX ?? new double[1280];
            mDewarpTableY = dewarpY ?? new double[288];
            mResult = success ? CommandResults.Success : CommandResults.Error;
            return success;
		}


        private void LogResult(byte[] responsePayload)
        {
            Log.Write($"{HardwareCommands.GET_REFERENCE_POINTS_COMMAND}: {mResult} (payload {responsePayload?.ToHexString()})");
        }

        /// <summary>
        /// Both callbacks are cleared after use, so a second call reports nothing.
        /// </summary>
        public void Finished()
        {
            if (mDataCallback != null)
            {
                mDataCallback?.Invoke(mResult, mDewarpTableX, mDewarpTableY, ResultsCallback);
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
