using System;

namespace ToolControlHardware.Communication.Commands
{
    public static class CameraCommandsExtensions
    {
        private const int DRAWER_STATE_MASK = 0xF0;
        private const int DRAWER_NUMBER_MASK = 0x0F;

        public static bool IsPassthroughToPc(this CameraCommands command)
        {
            return command == CameraCommands.CameraHealth || command == CameraCommands.BadDrawerScanFault;
        }

        public static bool IsSystemMode(this CameraCommands command)
        {
            return Enum.IsDefined(typeof(SystemModes), (int)command);
        }

        public static bool IsDrawerStateChange(this CameraCommands command)
        {
            return ((int)command & DRAWER_STATE_MASK) == (int)CameraCommands.DrawerClosed;
        }

        /// <summary>
        /// First byte of the BoxStatus payload: 0 when closed, else the opened drawer's number.
        /// </summary>
        public static byte GetDrawerStateData(this CameraCommands command)
        {
            return (byte)((int)command & DRAWER_NUMBER_MASK);
        }

        /// <summary>
        /// The front LEDs light while a drawer is open.
        /// </summary>
        public static bool IsFrontLedsOn(this CameraCommands command)
        {
            return command.GetDrawerStateData() != 0;
        }
    }
}
