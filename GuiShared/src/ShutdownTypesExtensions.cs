/*
 * Maps each shutdown type to fixed answers: whether to bypass the shutdown action under a debugger
 * or simulator, and whether it is an emergency with no logout. It also answers whether hardware
 * power is removed and whether the user session ends at once, and which power event log entry to
 * build. Every switch lists the same thirteen types explicitly. Any other value throws
 * NotImplementedException carrying its name, so there is no silent default.
 */
using System;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlSystem;

namespace GuiShared
{

  public static class ShutdownTypesExtensions
  {

    /// <summary>
    /// Only ReinitializationRestart and WebIdleShutdown return false here.
    /// </summary>
    public static bool BypassShutdownActionWhenDebuggerAttached(this ShutdownTypes shutdownType)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.Standard:
        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.LowBattery:
        case ShutdownTypes.FailedEmergencyBattery:
        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.SessionEndShutdown:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.UpdatePending:
        case ShutdownTypes.NoCommunicationPowerOff:
          return true;

        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.WebIdleShutdown:
          return false;

        default:
          // The thrown message is the enum value's name, so an unhandled type is named in the
          // exception.
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

    /// <summary>
    /// Matches the debugger table except SpontaneousShutdown, which returns false here and true
    /// there.
    /// </summary>
    public static bool BypassShutdownActionWhenSimulator(this ShutdownTypes shutdownType)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.Standard:
        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.LowBattery:
        case ShutdownTypes.FailedEmergencyBattery:
        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.SessionEndShutdown:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.UpdatePending:
        case ShutdownTypes.NoCommunicationPowerOff:
          return true;

        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.WebIdleShutdown:
          return false;

        default:
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

    /// <summary>
    /// Only FailedEmergencyBattery, WebIdleShutdown and NoCommunicationPowerOff return true;
    /// EmergencyShutdown itself returns false.
    /// </summary>
    public static bool IsEmergencyShutdownWithNoLogout(this ShutdownTypes shutdownType)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.FailedEmergencyBattery:
        case ShutdownTypes.WebIdleShutdown:
        case ShutdownTypes.NoCommunicationPowerOff:
          return true;

        case ShutdownTypes.Standard:
        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.LowBattery:
        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.SessionEndShutdown:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.UpdatePending:
          return false;

        default:
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

    /// <summary>
    /// Four types return true: Standard, LowBattery, FailedEmergencyBattery and
    /// NoCommunicationPowerOff; the auto and idle shutdowns return false.
    /// </summary>
    public static bool RemoveHardwarePowerAfterShutdown(this ShutdownTypes shutdownType)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.Standard:
        case ShutdownTypes.LowBattery:
        case ShutdownTypes.FailedEmergencyBattery:
        case ShutdownTypes.NoCommunicationPowerOff:
          return true;

        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.SessionEndShutdown:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.WebIdleShutdown:
        case ShutdownTypes.UpdatePending:
          return false;

        default:
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

    /// <summary>
    /// SpontaneousShutdown, LowBattery, EmergencyShutdown and UpdatePending return false; the other
    /// nine return true.
    /// </summary>
    public static bool ImmediatelyEndUserSession(this ShutdownTypes shutdownType)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.Standard:
        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.FailedEmergencyBattery:
        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.SessionEndShutdown:
        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.WebIdleShutdown:
        case ShutdownTypes.NoCommunicationPowerOff:
          return true;

        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.LowBattery:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.UpdatePending:
          return false;

        default:
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

    /// <summary>
    /// Three types get their own PowerLogBuilder method, seven share Completed, and three return
    /// null, so callers must allow for no log entry. employeeId is passed through unchanged and may
    /// be null.
    /// </summary>
    public static WcfEventLog GetEventLog(this ShutdownTypes shutdownType, EventLogInfo eventInfo, int? employeeId)
    {
      switch (shutdownType)
      {
        case ShutdownTypes.FailedEmergencyBattery:
          return ToolControlSystem.EventLog.Events.Device.PowerLogBuilder.FailedEmergencyBattery(eventInfo, employeeId);

        case ShutdownTypes.LowBattery:
          return ToolControlSystem.EventLog.Events.Device.PowerLogBuilder.CompletedLowBattery(eventInfo, employeeId);

        case ShutdownTypes.SessionEndShutdown:
          return ToolControlSystem.EventLog.Events.Device.PowerLogBuilder.CompletedWindowsSession(eventInfo, employeeId);

        case ShutdownTypes.Standard:
        case ShutdownTypes.AutoShutdown:
        case ShutdownTypes.AutoShutdownIdle:
        case ShutdownTypes.SpontaneousShutdown:
        case ShutdownTypes.EmergencyShutdown:
        case ShutdownTypes.UpdatePending:
        case ShutdownTypes.NoCommunicationPowerOff:
          // The type's name is passed as text, e.g. AutoShutdownIdle passes "AutoShutdownIdle".
          return ToolControlSystem.EventLog.Events.Device.PowerLogBuilder.Completed(eventInfo, employeeId, shutdownType.ToString());

        case ShutdownTypes.DeviceOffline:
        case ShutdownTypes.ReinitializationRestart:
        case ShutdownTypes.WebIdleShutdown:
          return null;

        default:
          throw new NotImplementedException(shutdownType.ToString());
      }
    }

  }


}
