/*
 * Answers a lock status query with Success and one data byte: 0 when the LockManager reports
 * locked and 1 otherwise. The request payload is ignored.
 */
using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.LockSystem
{
	public class RequestLockStatusHandler : ICommandHandler
	{
		#region Fields

		private readonly LockManager mManager;

		public bool BootModeSupport => false;

		#endregion Fields

		#region Constructors

		public RequestLockStatusHandler(LockManager manager)
		{
			mManager = manager;
		}

		#endregion Constructors

		#region Methods

		// nothing to process

		public void ProcessData(byte[] b)
		{
		}

		// no extra parameter logging needed

		public string LogData()
		{
			return String.Empty;
		}

		public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
		{
			// IsLocked is the cached value from the last sensor event or the constructor's read,
			// not a fresh sensor read.
			var responder = new ResponseHandler(HardwareResponseCodes.Success,
				new[] {(byte) (mManager.IsLocked ? 0 : 1)});

			responder.Respond(sendMessage);
		}

		#endregion Methods
	}
}
