using System;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace KeylessEntry.Hardware
{
    /// <summary>
    /// The keyless entry hardware abstraction layer: the real lock board or its simulator.
    /// </summary>
    public interface IKeylessEntryHAL
    {
        IBatteryStatusProvider BatteryStatusInterface { get; set; }
        IHardwareCommandExecuter LockBoardPiInterface { get; set; }
        ILockStatusProvider LockStatusProvider { get; set; }
        IDisposable BoardControlHardware { get; set; }

        IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters);
        void Shutdown(int removePowerSeconds, Action<ConditionCodes> callback);
    }
}
