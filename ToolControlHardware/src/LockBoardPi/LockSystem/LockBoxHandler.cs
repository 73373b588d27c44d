/*
 * Turns a one-byte lock or unlock request into a LockManager call. The response is sent from the
 * manager's completion callback, so it can go out later on a timer or task thread instead of
 * inside Respond.
 */
using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.LockSystem
{
	public class LockBoxHandler : ICommandHandler
	{
		#region Fields

		private readonly LockManager mManager;
		private bool mIsUnlock;

		public bool BootModeSupport => false;

		#endregion Fields

		#region Constructors

		public LockBoxHandler(LockManager manager)
		{
			mManager = manager;
		}

		#endregion Constructors

		#region Methods

		public string LogData()
		{
			return mIsUnlock ? "Unlock" : "Lock";
		}

		public void ProcessData(byte[] data)
		{
			// Zero in byte 0 means lock, and any non-zero value means unlock.
			mIsUnlock = data[0] != 0;
		}

		public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
		{
			if (mIsUnlock)
			{
				mManager.Unlock(result => new ResponseHandler(result).Respond(sendMessage));
			}
			else
			{
				mManager.Lock(result => new ResponseHandler(result).Respond(sendMessage));
			}
		}

		#endregion Methods
	}
}
