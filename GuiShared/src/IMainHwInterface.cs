using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared
{
    /// <summary>
    /// A device's hardware as the state manager drives it: start-up, lock and unlock at log-in and
    /// log-out, battery eject mode and shutdown.
    /// </summary>
    public interface IMainHwInterface
    {
        bool IsSimulator { get; }
        bool SupportsLogout { get; }
        string HwInfo { get; }
        List<ConditionInfo> AdditionalConditions { get; }
        Action SystemChangesMenuProvider { get; }

        void Initialize(Action<ConditionInfo> resultCallback);
        void LogIn(Action<ConditionCodes> resultCallback);
        void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, Action<ConditionCodes, object> resultCallback, bool suppressAlertWarning = false);
        void SecureHardware(Action<ConditionCodes> resultCallback);
        void SetBatteryEjectMode(bool isEjectMode, bool isUserRequest, Action<ConditionCodes> resultCallback);
        void Shutdown(bool removePower, bool emergencyShutdown, Action<ConditionCodes> callback);
    }
}
