/*
 * Handles a power-state request, and the only supported request is cutting PC motherboard power.
 * ProcessData decodes the peripheral, the on/off byte and an optional little-endian delay in
 * seconds. Respond validates them, and for an accepted non-zero delay it calls the optional
 * pre-kill action at once and the kill action on a background task after the delay. It then
 * replies with the result code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ToolControlHardware.Communication.Commands;
using ToolControlHardware.LockBoardPi.PC_Communication;

namespace ToolControlHardware.LockBoardPi.Mediator
{
	// Set Power State
	//   DataSize : 2
	//   | Byte # |          0           |   1    |     2-3       |
	//   |        |                      |        |               |
	//   | Data   | Peripheral ID        | ON/OFF |  Delay in sec |
	//
	//   Response Code :
	//      OK - normal ok
	//      BadData - The Data Fields included unacceptable values
	//      NotSupported - This version does not support this code
	public class SetPowerStateHandler : ICommandHandler
	{
		#region Fields

		private Action mPreKillPower;
		private Action mKillPower;
		private PeripheralIds mDevice;
		private bool mIsPowerOn;
		/// <summary>
		/// ProcessData never resets this field, so it stays null until a request of 4 or more bytes
		/// arrives, and it keeps that value for later shorter requests.
		/// </summary>
		private int? mDelayInSec = null;

		public bool BootModeSupport
		{
			get { return false; }
		}

		#endregion Fields

		#region Constructors

		public SetPowerStateHandler(Action killPower, Action preKillPower = null)
		{
			this.mKillPower = killPower;
			this.mPreKillPower = preKillPower;
		}

		#endregion Constructors

		#region Methods

		public string LogData()
		{
			return
				$"{nameof(mDevice)}={mDevice}; {nameof(mIsPowerOn)}={mIsPowerOn}; {nameof(mDelayInSec)}={mDelayInSec};";
		}

		public void ProcessData(byte[] data)
		{
			mDevice = (PeripheralIds)data[0];
			mIsPowerOn = (data[1] == 1);
			if (data.Length >= 4)
			{
				// The delay is little-endian. For example, bytes 0x2C and 0x01 give 44 + 1 × 256 =
				// 300 s.
				mDelayInSec = data[2] + data[3] * 256;
			}
		}

		public void Respond(Action<HardwareCommands, byte[], string> sendMessage)
		{
			HardwareResponseCodes responseCode;
			// Any other peripheral, or any power-on request, is answered NotSupported without
			// further checks.
			if ((mDevice != PeripheralIds.PC_Motherboard) || mIsPowerOn)
			{
				responseCode = HardwareResponseCodes.NotSupported;
			}
			else if(mDelayInSec == 0)
			{
				// A delay of 0 is answered Success without calling either power action.
				responseCode = HardwareResponseCodes.Success;
			}
			else if ((mDelayInSec < 30) || (mDelayInSec > 600))
			{
				// The accepted range is 30 to 600 s inclusive. A null delay makes both comparisons
				// false, so it goes on to the branch below.
				responseCode = HardwareResponseCodes.BadData;
			}
			else
			{
				responseCode = HardwareResponseCodes.Success;
				// The pre-kill action runs before the response is sent. The kill action runs only
				// after the delay.
				mPreKillPower?.Invoke();
				Task.Run(() =>
				{
					// The task sleeps for the delay on a thread-pool thread while the response
					// goes out immediately. GetValueOrDefault turns a null delay into 0 ms.
					Thread.Sleep(mDelayInSec.GetValueOrDefault() * 1000);
					mKillPower?.Invoke();
				});
			}

			var responder = new ResponseHandler(responseCode);

			responder.Respond(sendMessage);
		}

		#endregion Methods
	}
}
