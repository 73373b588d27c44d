/*
 * Dispatches incoming hardware messages. First, each handler registered through
 * CreateMessageHandler may claim the message. Messages no handler claims go to a switch that
 * passes boot-initiate replies to the base ProcessResponse and logs the others.
 * REPORT_ERROR_STATE_STATUS gets a second round in which handlers may claim the decoded error
 * before the default logging runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Common;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
	public abstract class AbstractHardwareCommandExecutor : AbstractCommandExecutor<HardwareCommands>, IHardwareCommandExecuter
	{
		/// <summary>
		/// Kept in registration order; Any stops at the first handler that returns true, so earlier
		/// handlers take precedence over later ones.
		/// </summary>
		protected List<IHardwareMessageHandler> mMessageHandlers = new List<IHardwareMessageHandler>();

		protected AbstractHardwareCommandExecutor(IHardwareInterface hwInterface, string deviceName,
			int commandRetryAttempts, int deviceId = 0, bool suppressQueuedLogs = false)
			: base(hwInterface, deviceName, commandRetryAttempts, deviceId, suppressQueuedLogs)
		{			
		}

		/// <summary>
		/// Creates the handler with the given factory and registers it in one step, so every
		/// handler built this way takes part in dispatch.
		/// </summary>
		protected T_MSG_HDLR CreateMessageHandler<T_MSG_HDLR>(Func<T_MSG_HDLR> creator)
			where T_MSG_HDLR:IHardwareMessageHandler
		{
			var retValue = creator();
			mMessageHandlers.Add(retValue);
			return retValue;
		}

		protected override void OnHardwareInterfaceMessageReceivedEvent(HardwareCommands command, byte[] payload)
		{
			// Any short-circuits, so at most one handler claims a message.
			if (mMessageHandlers.Any(h => h.HardwareMessageHandler(command, payload)))
			{
				// don't need to do anything else
			}
			else
			{
				switch (command)
				{
					case HardwareCommands.BOOT_INITIATE_BOOT_COMMAND:
						ProcessResponse(payload, false);
						break;

					case HardwareCommands.REPORT_ERROR_STATE_STATUS:
						// At least one byte is needed for the error code; an empty payload is
						// logged and dropped.
						if (payload.Length < 1)
						{
							Log.Write(Log.Type.ERROR, mDeviceName + " - ReportErrorState payload insufficient length");
							break;
						}
						var error = (ReportErrorStateErrors) payload[0];
						// Handlers get a second chance on the decoded error value, again stopping
						// at the first one that returns true.
						if (mMessageHandlers.Any(h => h.ReportErrorStateHandler(error)))
						{
						}
						else
						{
							switch (error)
							{
								case ReportErrorStateErrors.SmBusCommError:
									// An SMBus error names the device in the second byte; without
									// it, only an error is logged.
									if (payload.Length < 2)
									{
										Log.Write(Log.Type.ERROR, @"SMBusCommError ReportErrorState payload with no 2nd byte received");
									}
									else
									{
										var deviceCode = (SMBusCommErrorCodes)payload[1];
										Log.Write(Log.Type.WARNING, $"SMBusCommError reported for {deviceCode}");
									}

									break;

								case ReportErrorStateErrors.MotorsSleeping:
								case ReportErrorStateErrors.MotorsRebooted:
								case ReportErrorStateErrors.MotorsDisabled:
									Log.Write($"Debug: received ReportErrorState value {error}");
									break;

								default:
									Log.Write(Log.Type.WARNING, $"{mDeviceName} - Unhandled ReportErrorState reported {PayloadConvertToString(payload)}");
									break;
							}
						}

						break;

					case HardwareCommands.GET_SPEED_COMMAND:
						// Only an exactly 7-byte reply is decoded; any other length is dropped
						// silently. The layout is code, speed low byte, speed high byte, code,
						// speed low, speed high, and byte 6 is not read. For example, bytes 0x34
						// 0x12 give 0x1234 = 4660.
						if (payload.Length == 7)
						{
							var ptr = 0;
							var openCode = payload[ptr++];  // not used
							var openCodeValue = (CameraHealthCodes)openCode;
							Debug.Assert(openCodeValue == CameraHealthCodes.PeakDrawerOpenSpeed);
							var openSpeed = payload[ptr++] | (payload[ptr++] << 8);
							var closeCode = payload[ptr++];  // not used
							var closeCodeValue = (CameraHealthCodes)closeCode;
							Debug.Assert(closeCodeValue == CameraHealthCodes.PeakDrawerCloseSpeed);
							var closeSpeed = payload[ptr++] | (payload[ptr++] << 8);
							Log.Write($"Peak drawer open speed {openSpeed} in/sec.  Peak drawer close speed {closeSpeed} in/sec.");
						}
						break;

					case HardwareCommands.GET_CAMERA_HEALTH_COMMAND:
						// Byte 0 is a zero-based drawer index, shown plus one (0 becomes drawer
						// 1). Bytes 1-2 and 3-4 are little-endian line numbers.
						var deviceZeroBased = payload[0];
						var device = deviceZeroBased + 1;
						var masterLine = payload[1] | (payload[2] << 8);
						var caboseLine = payload[3] | (payload[4] << 8);
						Log.Write($"Bad drawer scan reported for drawer {device}.  Master line {masterLine}.  Caboose line {caboseLine}");
						break;

					case HardwareCommands.REPORT_FRONT_BUTTON:
						Log.Write("debug - front button press");
						break;

					case HardwareCommands.BOOT_READ_ROW_COMMAND:
					case HardwareCommands.BOOT_READ_PROGRAM_COMMAND:
					case HardwareCommands.BOOT_READ_BYTE_COMMAND:
					case HardwareCommands.BOOT_ERASE_PANEL_COMMAND:
						// Boot read and erase replies are logged as warnings rather than the
						// errors used for other unknown commands.
						Log.Write(Log.Type.WARNING, $"{mDeviceName} received unexpected BOOT message {command} {PayloadConvertToString(payload)}");
						break;

					default:
						Log.Write(Log.Type.ERROR, $"{mDeviceName} received unexpected message {command} {PayloadConvertToString(payload)}");
						break;
				}
			}
		}
	}
}
