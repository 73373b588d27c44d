/*
 * Lists the operating modes a device GUI can be in, and uses extension methods to say what each
 * mode allows: optical tool detection, auto-logout suspension, login blocking, locker door and
 * spontaneous lock handling, and showing issued tool pictures. Every method switches over all
 * seven distinct modes and throws NotImplementedException for any other value, so a new mode needs
 * a case in each method.
 */
using System;

namespace GuiShared
{
    public enum DeviceOperatingModes
    {
        /// <summary>
        /// Members take consecutive values from 0 up to ServiceConnectionDiagnostics at 6.
        /// </summary>
        Normal = 0,

        DrawerTraining,

        Calibration,

        Audit,

        Configuration,

        Diagnostics,

        ServiceConnectionDiagnostics,

        /// <summary>
        /// InUse and AwaitingUse are aliases with the same values as Audit and Normal, so every
        /// switch below treats them exactly like those modes. For example,
        /// AwaitingUse.BlockLoginRequests() returns false.
        /// </summary>
        InUse = Audit,
        AwaitingUse = Normal
    }

    public static class DeviceOperatingModesExtensionMethods
    {
        /// <summary>
        /// Launches the servicing thread which normally will auto launch the detection / optical calibration thread only if there are not existing
        /// users.  Any mode that does not have known users available should have this option as false
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static bool PerformOpticalToolDetection(this DeviceOperatingModes mode)
        {
            // DrawerTraining, Calibration, Configuration and Diagnostics return false; the
            // remaining three modes return true.
            switch (mode)
            {
                case DeviceOperatingModes.Normal:
                case DeviceOperatingModes.Audit:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return true;
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.Diagnostics:
                    return false;
                default:
                    // Reached only by values outside the declared members, such as an arbitrary
                    // int cast to the enum.
                    throw new NotImplementedException(mode.ToString());
            }
        }

        public static bool SuspendAutoLogoutTimer(this DeviceOperatingModes mode)
        {
            // Only Normal, together with its alias AwaitingUse, keeps the auto-logout timer
            // running; every other mode suspends it.
            switch (mode)
            {
                case DeviceOperatingModes.Normal:
                    return false;
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Audit:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.Diagnostics:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return true;
                default:
                    throw new NotImplementedException(mode.ToString());
            }
        }

        public static bool BlockLoginRequests(this DeviceOperatingModes mode)
        {
            // Logins stay allowed only in Normal and ServiceConnectionDiagnostics; the other five
            // modes, including Audit and its alias InUse, block them.
            switch (mode)
            {
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Audit:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.Diagnostics:
                    return true;
                case DeviceOperatingModes.Normal:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return false;
                default:
                    throw new NotImplementedException(mode.ToString());
            }
        }

        /// <summary>
        /// Should this gui listen for door and latch close events to then set its default idle mode?
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static bool ProcessLockerDoorChangeEvents(this DeviceOperatingModes mode)
        {
            // Diagnostics is the only mode that ignores door and latch change events.
            switch (mode)
            {
                case DeviceOperatingModes.Normal:
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Audit:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return true;
                case DeviceOperatingModes.Diagnostics:
                    return false;
                default:
                    throw new NotImplementedException(mode.ToString());
            }
        }

        /// <summary>
        /// Without user interaction, should we re-enable the method used to lock all drawers or the tambour after
        /// the unlock duration completes?
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static bool ProcessSpontaneousLockEvents(this DeviceOperatingModes mode)
        {
            // Splits the modes exactly as ProcessLockerDoorChangeEvents does, with only
            // Diagnostics returning false.
            switch (mode)
            {
                case DeviceOperatingModes.Normal:
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Audit:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return true;
                case DeviceOperatingModes.Diagnostics:
                    return false;
                default:
                    throw new NotImplementedException(mode.ToString());
            }
        }

        public static bool ShowUserIssuedToolPictureOnDrawerOpen(this DeviceOperatingModes mode)
        {
            // Only Normal and Audit, along with their aliases AwaitingUse and InUse, show the
            // issued tool picture.
            switch (mode)
            {
                case DeviceOperatingModes.Normal:
                case DeviceOperatingModes.Audit:
                    return true;
                case DeviceOperatingModes.DrawerTraining:
                case DeviceOperatingModes.Calibration:
                case DeviceOperatingModes.Configuration:
                case DeviceOperatingModes.Diagnostics:
                case DeviceOperatingModes.ServiceConnectionDiagnostics:
                    return false;
                default:
                    throw new NotImplementedException(mode.ToString());
            }

        }
    }
}
