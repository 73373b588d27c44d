/*
 * Adds device-only state to IDisplayManagerBase: the device record, location, configuration and
 * parameters, its hardware state manager, and the employee session with a per-device permission
 * list. Through it, callers also save event logs singly or as a list, start and end sessions,
 * close overlays and shut down.
 */
using System;
using System.Collections.Generic;
using GuiShared.Device;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// The device-side display manager: the device record, its location, parameters, hardware
    /// layer and the employee session.
    /// </summary>
    public interface IDeviceInfoBase : IDisplayManagerBase
    {
        WcfDevice Device { get; }
        WcfLocation DeviceLocation { get; }
        WcfConfig DeviceConfig { get; }
        WcfDeviceParameters DeviceParameters { get; }
        IStateManagerBase HardwareLayerBase { get; }
        IReadOnlyList<bool> CurrentEmployeePermissionsAtDevice { get; }
        WcfEmployee SessionEmployee { get; }
        bool SupportsDbAccess { get; }
        /// <summary>
        /// The new modifier hides the StreamToken inherited through IDisplayManagerBase and adds a
        /// setter, so code holding this interface can assign the token.
        /// </summary>
        new string StreamToken { get; set; }

        WcfEventLog SaveEventLogToDatabase(WcfEventLog log);
        List<WcfEventLog> SaveEventLogsToDatabase(List<WcfEventLog> logs);
        void SetLoggedInEmployee(WcfEmployee currentEmployee, bool[] permissions);
        void SetLoggedOutEmployee();
        void StartSession(LogInCompleteData logInData);
        void EndSession(DateTime timeStamp, bool isDiagnosticsSession = false);
        void PostSerialNumberValidateInitLoad();
        void CloseAllOverlays(OverlayFinishTypes finishType);
        void Shutdown();
    }
}
