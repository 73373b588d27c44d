using System;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.LockSystem
{
	/// <summary>
	/// SetLockSwitchCount (Lock Board)
	///                                               Request
	///  | Byte # |          0           |                1                |                  2                |
	///  |        |                      |                                 |                                   |
	///  | 2 Byte | Lock  Count Delay LSB| Lock Count Delay MSB             |  Unlock  Count Delay LSB         |
	///
	///                                               Request
	///  | Byte # |  3                                   |
	///  |        |                                      |
	///  | 2 Byte |  Unlock  Count Delay MSB             |
	///
	///   Response Code :
	///      OK - normal ok
	/// </summary>
	public class SetLockSwitchCountHandler : ICommandHandler
	{
		#region Fields

		private readonly LockManager mManager;
		private int mLockCount;
		private int mUnlockCount;

		public bool BootModeSupport
		{
			get { return false; }
		}

		#endregion Fields

		#region Constructors

		public SetLockSwitchCountHandler(LockManager manager)
		{
			mManager = manager;
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Reads the lock and unlock count delays
		/// </summary>
		/// <param name="data">
		///  | Byte # |          0-1         |          2-3           |
		///  |        |                      |                        |
		///  | 4 Byte | Lock Count Delay     | Unlock Count Delay     |
		/// </param>
		public void ProcessData(byte[] data)
		{
			// BitConverter uses the host byte order, which matches the little-endian LSB-first
			// layout on a little-endian board.
			mLockCount = BitConverter.ToUInt16(data, 0);
			mUnlockCount = BitConverter.ToUInt16(data, 2);
		}

		/// <summary>
		/// Logs message content
		/// </summary>
		/// <returns>String containing interpreted message data</returns>
		public string LogData()
		{
			return $"{nameof(mLockCount)}={mLockCount}; {nameof(mUnlockCount)}={mUnlockCount};";
		}


		public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
		{
			mManager.LockDelay_ms = ConvertFromLegacyDelay(mLockCount);
			mManager.UnlockDelay_ms = ConvertFromLegacyDelay(mUnlockCount);

			var responder = new ResponseHandler(HardwareResponseCodes.Success);

			responder.Respond(sendMessage);
		}

		private int ConvertFromLegacyDelay(int legacyCount)
		{
			// Converts the legacy count to milliseconds: (count - 500) / 10, using integer
			// division and a floor of 0. For example, 3000 gives 250 ms, 505 gives 0 and 200 gives
			// 0.
			return Math.Max(0, (legacyCount - 500) / 10);
		}

		#endregion Methods
	}
}
