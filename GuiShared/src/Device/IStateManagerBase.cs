/*
 * Exposes the main hardware interface and flags for simulation, log-out support and non-standard
 * log-in. Its operations report their outcomes through callbacks instead of return values, with
 * the exception of CancelShutdown, which returns a bool.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.Device
{
    /// <summary>
    /// The device hardware layer's state machine: log-in and log-out, special modes and shutdown.
    /// </summary>
    public interface IStateManagerBase : IDisposable
    {
        IMainHwInterface HardwareInterface { get; }
        bool IsSimulatedHardware { get; }
        bool SupportsLogout { get; }
        string LogOutMessage { get; }
        bool IsNonStandardLogIn { get; }

        /// <summary>
        /// The outcome comes back through resultCallback as a ConditionCodes value, not as a return
        /// value.
        /// </summary>
        void HandleInitializeError(ConditionInfo result, List<ConditionInfo> additionalConditions, bool isLogInAttempt, Action<ConditionCodes> resultCallback);
        void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback);
        void EndSpecialDiagnosticsMode();
        void SetSpecialAdminMode(WcfEmployee employee, bool isEnabled, bool keepOverlaysOpen = false, bool autoLogoutOverride = false);
        /// <summary>
        /// onCompleteCallback receives a bool once the shutdown completes.
        /// </summary>
        void Shutdown(bool removePowerAfter, bool immediatelyEndUserSession, bool powerOutageIsCause, bool doNotWaitForLogout, Action<bool> onCompleteCallback);
        bool CancelShutdown();
    }
}
