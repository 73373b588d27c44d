/*
 * Drives a two-port I2C I/O expander through the base device manager. Writes go through
 * DeviceWriteWithRetry using register addresses from the private Commands enum, and reads go
 * through ReadByte. The constructor maps the base's two reset hooks onto one pin action: the first
 * hook passes false and the second passes true, with 100 ms reset and 500 ms recovery durations.
 * Configure and Output write a port register and then cache the written byte. Change builds the
 * next output from that cache, so the cache matches the chip only while every output write goes
 * through this class. LogInfo reads back a fixed set of registers for diagnostics.
 */
using System;
using System.Text;
using ToolControlHardware.LockBoardPi.BoardHardware;

namespace ToolControlHardware.LockBoardPi.IO_Expander
{
	public class PCAL6416A : AbstractI2cDeviceManager
	{
		#region Props

		protected override int ResetDuration_MS { get; } = 100;
		protected override int ResetRecoveryDuration_MS { get; } = 500;

		#endregion Props

		#region Fields

		private readonly object mLockObject = new object();
		/// <summary>
		/// These are caches indexed by the Ports value. Every bit starts at 0xFF until the first
		/// write through this class.
		/// </summary>
		private readonly byte[] mPortConfig = new byte[] { 0xFF, 0xFF, 0xFF };
		private readonly byte[] mPortOutput = new byte[] { 0xFF, 0xFF, 0xFF };

		#endregion Fields

		#region Constructors

		public PCAL6416A(byte address, Action<bool> resetPinAction, II2cProvider i2cHal)
			: base(address, i2cHal,
				() =>
				{
					resetPinAction?.Invoke(false);
				},
				() =>
				{
					resetPinAction?.Invoke(true);
				})
		{
		}

		#endregion Constructors

		#region Methods

		public void Configure(Ports port, byte config)
		{
			Commands cmd;
			switch (port)
			{
				case Ports.Port0:
					cmd = Commands.ConfigurationPort0;
					break;

				case Ports.Port1:
					cmd = Commands.ConfigurationPort1;
					break;

				default:
					throw new ArgumentOutOfRangeException("Invalid Port");
			}

			// The register is written before the cache is updated, so a write that throws leaves
			// the cached configuration unchanged.
			DeviceWriteWithRetry((byte)cmd, config);

			mPortConfig[(int)port] = config;
		}

		/// <summary>
		/// With set true, the bits in pinMask are set and the bits in differentialPinMask are
		/// cleared; with set false the two roles swap. For example, set false with pinMask 0x01 and
		/// differentialPinMask 0x02 clears bit 0 and sets bit 1.
		/// </summary>
		public void Change(bool set, Ports port, byte pinMask, byte differentialPinMask = 0x00)
		{
			if (set)
			{
				Change(port, pinMask, differentialPinMask);
			}
			else
			{
				Change(port, differentialPinMask, pinMask);
			}
		}

		private void Change(Ports port, byte setPinMask, byte clearPinMask)
		{
			lock (mLockObject)
			{
				// The lock makes the read-modify-write of the cached byte atomic between Change
				// calls. For example, cached 0xF0 with set 0x03 and clear 0x10 gives 0xF3 & 0xEF =
				// 0xE3. Clear wins when a bit appears in both masks.
				Output(port, (byte)((mPortOutput[(int)port] | setPinMask) & (~clearPinMask)));
			}
		}

		public void Output(Ports port, byte newOutput)
		{
			Commands cmd;
			switch (port)
			{
				case Ports.Port0:
					cmd = Commands.OutputPort0;
					break;

				case Ports.Port1:
					cmd = Commands.OutputPort1;
					break;

				default:
					throw new ArgumentOutOfRangeException("Invalid Port");
			}

			DeviceWriteWithRetry((byte)cmd, newOutput);
			// The cache is updated only after the write returns, so it stays the base that Change
			// works from.
			mPortOutput[(int)port] = newOutput;
		}

		public string LogInfo()
		{
			var returnString = new StringBuilder();

			returnString.AppendLine(LogInfo_CombinedPorts(Commands.ConfigurationPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.InputLatchRegisterPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.InputPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.InterruptMaskPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.InterruptStatusPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.OutputDriveStrengthPort0A, true));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.OutputPort0));
			// Only one register exists for this setting, and its value is printed in decimal,
			// unlike the hex used for the combined ports.
			returnString.AppendLine($"{Commands.OutputPortConfiguration}: {ReadByte(Commands.OutputPortConfiguration)}");
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.PolarityInversionPort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.PullUpPullDownEnablePort0));
			returnString.AppendLine(LogInfo_CombinedPorts(Commands.PullUpPullDownSelectionPort0));

			return returnString.ToString();
		}

		private string LogInfo_CombinedPorts(Commands command, bool twoByte = false)
		{
			var returnString = new StringBuilder();
			// The last five characters of the enum name are dropped, so "InputPort0" is printed as
			// "Input".
			var commandName = command.ToString().Substring(0, command.ToString().Length - 5);
			if (!twoByte)
			{
				// This reads command and command + 1, relying on each Port1 register directly
				// following its Port0 register, and prints both in hex.
				returnString.Append(
					$"{commandName}: " +
					$"P0={ReadByte(command):X}; P1={ReadByte(command + 1):X};");
			}
			else
			{
				// The drive-strength setting spans four consecutive registers. The first two are
				// shown as P0 and the next two as P1.
				returnString.Append(
					$"{commandName}: " +
					$"P0={ReadByte(command):X} {ReadByte(command + 1):X}; P1={ReadByte(command + 2):X} {ReadByte(command + 3):X};");
			}

			return returnString.ToString();
		}

		private byte ReadByte(Commands command)
		{
			return ReadByte((byte)command);
		}

		#endregion Methods

		#region Inner Classes

		/// <summary>
		/// The numeric values double as indexes into the port caches.
		/// </summary>
		public enum Ports
		{
			Port0 = 0,
			Port1 = 1
		}

		/// <summary>
		/// These are register addresses. Every Port1 entry is its Port0 entry plus one, and
		/// LogInfo_CombinedPorts depends on that.
		/// </summary>
		private enum Commands
		{
			InputPort0 = 0,
			InputPort1 = 1,
			OutputPort0 = 2,
			OutputPort1 = 3,
			PolarityInversionPort0 = 4,
			PolarityInversionPort1 = 5,
			ConfigurationPort0 = 6,
			ConfigurationPort1 = 7,
			OutputDriveStrengthPort0A = 0x40,
			OutputDriveStrengthPort0B = 0x41,
			OutputDriveStrengthPort1A = 0x42,
			OutputDriveStrengthPort1B = 0x43,
			InputLatchRegisterPort0 = 0x44,
			InputLatchRegisterPort1 = 0x45,
			PullUpPullDownEnablePort0 = 0x46,
			PullUpPullDownEnablePort1 = 0x47,
			PullUpPullDownSelectionPort0 = 0x48,
			PullUpPullDownSelectionPort1 = 0x49,
			InterruptMaskPort0 = 0x4a,
			InterruptMaskPort1 = 0x4b,
			InterruptStatusPort0 = 0x4c,
			InterruptStatusPort1 = 0x4d,
			OutputPortConfiguration = 0x4f,
		}

		#endregion Inner Classes
	}
}
