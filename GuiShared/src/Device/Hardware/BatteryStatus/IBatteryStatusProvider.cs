using System;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.BatteryStatus
{
    /// <summary>
    /// Reports battery control status and sets battery eject mode.
    /// </summary>
    public interface IBatteryStatusProvider
    {
        event Action<BatteryControlStatus> BatteryStatusUpdated;
        void SetBatteryEjectMode(bool isEjectMode, bool isUserRequest, Action<ConditionCodes> resultCallback);
    }
}
