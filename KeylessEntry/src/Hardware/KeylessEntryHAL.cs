/*
 * Real hardware layer for the keyless-entry device. Its interface slots start empty, the
 * Initializer it hands out fills them, and Shutdown disposes and clears them.
 */
using System;
using GuiShared.Device.Hardware;
using GuiShared.ViewModels;
using ToolControlHardware.Communication.Commands;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.LockStatus;
using GuiShared.Device.Hardware.BatteryStatus;
using ToolControlSystem.Enums;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.LockBoard_PI;
using ToolControlSystem.Wcf;

namespace KeylessEntry.Hardware
{
    public class KeylessEntryHAL : IKeylessEntryHAL
    {
        public IBatteryStatusProvider BatteryStatusInterface { get; set; }
        public IHardwareCommandExecuter LockBoardPiInterface { get; set; }
        public ILockStatusProvider LockStatusProvider { get; set; }
        public IDisposable BoardControlHardware { get; set; }

        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
        {
            // Each call returns a new Initializer bound to this HAL, which writes the board and PC
            // sides into these properties.
            return new Initializer(this, deviceParameters);
        }

        public void Shutdown(int removePowerSeconds, Action<ConditionCodes> callback)
        {
            // removePowerSeconds only causes a log line; no power command is sent from here.
            if (removePowerSeconds > 0 && LockBoardPiInterface != null)
            {
                Common.Log.Write("Keyless entry relying on OS shutdown script to remove power");
            }

            // The PC side is disposed before the board-side mediator, and both are nulled so a
            // second Shutdown finds nothing to dispose.
            LockBoardPiInterface?.Dispose();
            LockBoardPiInterface = null;
            BoardControlHardware?.Dispose();
            BoardControlHardware = null;
            // Answered off the calling thread, as the mock does: the shutdown handler waits in
            // this callback for work that needs the UI thread that asked for the shutdown.
            Common.BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => callback?.Invoke(ConditionCodes.NoError));
        }
    }
}
