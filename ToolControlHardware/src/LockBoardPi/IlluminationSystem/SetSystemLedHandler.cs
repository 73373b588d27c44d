/*
 * Handles a command that switches one LED group. ProcessData decodes the payload into an on flag
 * and a front-or-rear choice, and Respond, called afterwards, applies it to the
 * IlluminationManager and always answers Success.
 */
using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.IlluminationSystem
{
	public class SetSystemLedHandler : ICommandHandler
	{
		#region Fields

		private readonly IlluminationManager mManager;
		private bool mIsOn;
		private bool mIsFrontLeds;

		public bool BootModeSupport => false;

		#endregion Fields

		#region Constructors

		public SetSystemLedHandler(IlluminationManager manager)
		{
			mManager = manager;
		}

		#endregion Constructors

		#region Methods

		public void ProcessData(byte[] data)
		{
			// The payload needs at least two bytes. Byte 0 equal to 1 means on, and any other
			// value means off.
			mIsOn = (data[0] == 1);
			// Only 0x41 in byte 1 selects the front LEDs; every other value selects the rear LEDs.
			mIsFrontLeds = (data[1] == 0x41);
		}

		public string LogData()
		{
			return $"{nameof(mIsOn)}={mIsOn}; {nameof(mIsFrontLeds)}={mIsFrontLeds};";
		}

		public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
		{
			if (mIsFrontLeds)
			{
				mManager.FrontLeds = mIsOn;
			}
			else
			{
				mManager.RearLeds = mIsOn;
			}

			var responder = new ResponseHandler(HardwareResponseCodes.Success);
			responder.Respond(sendMessage);
		}

		#endregion Methods
	}
}
