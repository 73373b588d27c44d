using System;
using Common;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    /// <summary>
    /// Base class for one hardware command. If no reply is processed, the result stays Timeout when
    /// Finished runs.
    /// </summary>
    public abstract class AbstractCommandProvider : IHardwareCommandProvider, IGenericCommandProvider<HardwareCommands>
    {
        #region IHardwareCommandProvider members

        //callback for to convert command response to CommandResults
        //and either report errors generically, or handle specific errors with the caller (recipe, LA controller)
        public Action<CommandResults>  ResultsCallback { get; set; }

        //we convert raw data inside command info to a response code used to convert to a CommandResult.
        public HardwareResponseCodes Response { get; private set; }

        //this can be used to differentiate between multiple instantiations of a single device.
        public string DeviceID { get; set; }

        public int TimeoutMillisecs { get; set; }
        #endregion
        
        protected byte[] mPayload;
        protected readonly HardwareCommands mCommand;

        protected CommandResults mResult = CommandResults.Timeout;

        private readonly bool mLogSuccessResponse;

        protected AbstractCommandProvider(HardwareCommands command, Action<CommandResults> callback, bool logSuccessResponse = true, int timeoutMillisecs = 2000)
        {
            ResultsCallback = callback;

            mCommand = command;

            mLogSuccessResponse = logSuccessResponse;

            TimeoutMillisecs = timeoutMillisecs;
        }


        #region IHardwareCommandProvider members

        /// <summary>
        /// return the hardware command this provider sends
        /// </summary>
        /// <returns></returns>
        public HardwareCommands GetHardwareCommand()
        {
            return mCommand;
        }

        /// <summary>
        /// return command data payload to be transmitted over the wire
        /// </summary>
        /// <returns></returns>
        public byte[] GetCommandPayload()
        {
            return mPayload;
        }

        /// <summary>
        /// notification the command is finished,so it can raise the result callback
        /// </summary>
        public void Finished()
        {
            // The callback receives whatever ProcessResponse set, or Timeout if no response came.
            ResultsCallback?.Invoke(mResult);
        }

        /// <summary>
        /// response received from enclosed, convert it into command result data for the host 
        /// </summary>
        /// <param name="responsePayload"></param>
        /// <returns></returns>
        public bool ProcessResponse(byte[] responsePayload)
        {
            //payload should be at least 2 bytes
            //byte(0): HardwareCommands.Ack
            //byte(1): HardwareResponseCodes
            if (responsePayload.Length < 2)
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Exception,
                    $"{GetCommandDetailLogString()}: insufficient length {responsePayload.Length}");
                return true;
            }

            // Byte 1 holds the response code; byte 0 is ignored here.
            Response = (HardwareResponseCodes)responsePayload[1];
            mResult = ConvertHardwareResponseToResult(Response);

            // Failures are always logged, while successes are logged only when enabled.
            if (mResult != CommandResults.Success || mLogSuccessResponse)
            {
                Log.Write($"{GetCommandDetailLogString()}: {Response} => {mResult}");
            }

            return true;
        }
        #endregion
        #region command / response processing

        /// <summary>
        /// if a command response message is too long to fit in a commandmessagepayload buffer,
        /// return the value in an OTHER response code and handle it here
        /// </summary>
        /// <param name="hwResponse"></param>
        /// <returns></returns>
        protected virtual CommandResults ConvertHardwareResponseToResult(HardwareResponseCodes hwResponse)
        {
            return hwResponse == HardwareResponseCodes.OK ? CommandResults.Success : CommandResults.Error;
        }

        protected virtual string GetCommandDetailLogString()
        {
            return $"{mCommand} {DeviceID}";
        }
        #endregion
    }
}
