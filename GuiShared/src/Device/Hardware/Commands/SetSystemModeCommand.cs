/*
 * Sends a one-byte system mode with a 10000 ms timeout, keeps the requested mode for logging, and
 * maps some hardware failure codes to more specific results.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace GuiShared.Device.Hardware.Commands
{
    public class SetSystemModeCommand : AbstractCommandProvider
    {
        public SetSystemModeCommand(SystemModes newMode, Action<CommandResults> callback)
            : base(HardwareCommands.SET_SYSTEM_MODE_COMMAND, callback, true, 10000)
        {
            CommandedMode = newMode;
            mPayload = new byte[] { (byte)newMode };
        }

        public SystemModes CommandedMode { get; }

        /// <summary>
        /// Adds the requested mode to the log line, so failures show which mode was asked for.
        /// </summary>
        protected override string GetCommandDetailLogString()
        {
            return $"{mCommand} ({CommandedMode}) {DeviceID}";
        }

        /// <summary>
        /// Positioning or belt-jam codes for shuttle and lift become FatalError, and a locked
        /// shuttle becomes LockFailure; all other codes use the base mapping.
        /// </summary>
        protected override CommandResults ConvertHardwareResponseToResult(HardwareResponseCodes hwResponse)
        {
            if (hwResponse == HardwareResponseCodes.SHUTTLE_POORLY_POSITIONED_OR_BELT_JAM ||
                hwResponse == HardwareResponseCodes.LIFT_POORLY_POSITIONED_OR_BELT_JAM)
                return CommandResults.FatalError;
            if (hwResponse == HardwareResponseCodes.CANNOT_MOVE_WITH_SHUTTLE_LOCKED)
                return CommandResults.LockFailure;

            return base.ConvertHardwareResponseToResult(hwResponse);
        }
    }
}
