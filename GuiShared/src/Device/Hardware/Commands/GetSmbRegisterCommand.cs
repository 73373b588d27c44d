/*
 * Reads a 16-bit SMBus register. The constructor packs circuit, device and register command into
 * three bytes, and ProcessResponse decodes the reply. Finished hands the result and value to the
 * data callback, or only the result to ResultsCallback.
 */
using System;
using ToolControlHardware.Communication.Commands;
using GuiShared.Device.Hardware.Interfaces;
using Common;
using ToolControlHardware.Communication;

namespace GuiShared.Device.Hardware.Commands
{
	public class GetSmbRegisterCommand : GetSmbRegister, IHardwareCommandProvider
	{
        private CommandResults mResult = CommandResults.Timeout;
        /// <summary>
        /// Remains -1 unless a successful reply has been decoded.
        /// </summary>
        private int mRegisterValue = -1;

        private byte[] mPayload;

        private readonly Action<CommandResults, int, Action<CommandResults>> mDataCallback;

        public int TimeoutMillisecs { get; set; } = 2000;

        public Action<CommandResults> ResultsCallback { get;  set; }

        public HardwareResponseCodes Response { get; private set; }

        public string DeviceID { get; set; }


        public GetSmbRegisterCommand(bool isLegacy, ChargeCircuit circuit, SmbTargetDevices device, int command, Action<CommandResults, int, Action<CommandResults>> callback)
		{
            mDataCallback = callback;

            int realDevice = (int)device;
            int realCircuit = (int)circuit;

            // The legacy layout folds the circuit into the device number: LeftBackup adds 2 and
            // RightPrimary adds 4, so device value 1 becomes 3 or 5. BackPanel forces circuit 3
            // and device 7 whatever device was passed. Other circuits keep their values.
            if (isLegacy)
            {
                switch (circuit)
                {
                    case ChargeCircuit.LeftPrimary:
                        realDevice = (int)device;
                        break;
                    case ChargeCircuit.LeftBackup:
                        realDevice = (int)device + 2;
                        break;
                    case ChargeCircuit.RightPrimary:
                        realDevice = (int)device + 4;
                        break;
                    case ChargeCircuit.BackPanel:
                        realCircuit = 3;
                        realDevice = 7;
                        break;
                }
            }

			// Each value is cast to a byte, so anything above 255 keeps only its low byte.
			mPayload = new byte[] {(byte) realCircuit, (byte) realDevice, (byte) command};
		}

        public HardwareCommands GetHardwareCommand()
        {
            return HardwareCommands.GET_SMB_REGISTER_COMMAND;
        }

        public byte[] GetCommandPayload()
        {
            return mPayload;
        }

        /// <summary>
        /// Callbacks are not cleared here, so each call to Finished invokes them again.
        /// </summary>
        public void Finished()
        {
			if (mDataCallback != null)
			{
				mDataCallback?.Invoke(mResult, mRegisterValue, ResultsCallback);
			}
			else
			{
				ResultsCallback?.Invoke(mResult);
			}
		}

        public bool ProcessResponse(Byte[] responsePayload)
        {
            // The reply needs 4 bytes: byte 1 is the response code, and bytes 2-3 are the value.
            if (responsePayload.Length < 4)
                mResult = CommandResults.Error;
            else
            {
                Response = (HardwareResponseCodes) responsePayload[1];
                if (Response == HardwareResponseCodes.Success)
                {
                    mResult = CommandResults.Success;
                    // Little-endian: bytes 0x34 then 0x12 give 0x1234 = 4660.
                    mRegisterValue = ((int)responsePayload[2]) + (((int)responsePayload[3]) << 8);
                }
                else
                    mResult = CommandResults.Error;
            }
            return true;
        }
	}
}
