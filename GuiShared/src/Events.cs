/*
 * Declares the event classes that publishers and subscribers share through the application's event
 * aggregator. Each event class derives from CompositePresentationEvent<T> and adds only a
 * parameterless constructor, so its job is to fix the payload type T and to be a distinct type.
 * Events with the same payload, such as the many int events, stay separate because their class
 * types differ. ReinitCustomInfo is the one payload class defined here, and BuzzerRequestEvent is
 * the one event with a nested member, a named buzzer constant.
 */
using ToolControlSystem.Wcf;
using Common.EventAggregator.Events;
using System;
using GuiShared.ViewModels;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device;
using GuiShared.Diagnostics;
using GuiShared.Device.Login;

namespace GuiShared
{
  /// <summary>
  /// Event types for the application event aggregator. Many take an int payload, typically an
  /// entity id; the list versions carry several ids in one publish.
  /// </summary>
  namespace Events
  {
    /// <summary>
    /// The payload is the overlay view model instance itself, so subscribers receive a ready object
    /// rather than an id to look up.
    /// </summary>
    public class OverlayRequestEvent : CompositePresentationEvent<AbstractOverlayBaseVM>
    {
      /// <summary>
      /// The constructor only forwards to the base; adding an event means declaring a subclass with
      /// its payload type and this same empty constructor.
      /// </summary>
      public OverlayRequestEvent() : base() { }
    }

    public class UserDefinedFieldUpdateEvent : CompositePresentationEvent<int>
    {
      public UserDefinedFieldUpdateEvent() : base() { }
    }

    public class WorkOrderWhiteListUpdatedEvent : CompositePresentationEvent<int>
    {
      public WorkOrderWhiteListUpdatedEvent() : base() { }
    }

    /// <summary>
    /// This has the same int payload as UserDefinedFieldUpdateEvent, but a subscriber to one type
    /// is not handed publishes of the other.
    /// </summary>
    public class UserDefinedFieldCacheRefreshEvent : CompositePresentationEvent<int>
    {
      public UserDefinedFieldCacheRefreshEvent() : base() { }
    }

    /// <summary>
    /// The payload is typed object, so the event type is the signal and any value passed with it
    /// carries no typed data.
    /// </summary>
    public class ServiceConnectionFaultedEvent : CompositePresentationEvent<object>
    {
      public ServiceConnectionFaultedEvent() : base() { }
    }

    public class EmployeeUpdateEvent : CompositePresentationEvent<int>
    {
      public EmployeeUpdateEvent() : base() { }
    }

    public class LocationUpdateEvent : CompositePresentationEvent<int>
    {
      public LocationUpdateEvent() : base() { }
    }

    public class GroupUpdateEvent : CompositePresentationEvent<int>
    {
      public GroupUpdateEvent() : base() { }
    }

    public class TemplateUpdateEvent : CompositePresentationEvent<int>
    {
      public TemplateUpdateEvent() : base() { }
    }

    public class VerificationUpdateEvent : CompositePresentationEvent<int>
    {
      public VerificationUpdateEvent() : base() { }
    }

    public class DeviceUpdateEvent : CompositePresentationEvent<int>
    {
      public DeviceUpdateEvent() : base() { }
    }

    /// <summary>
    /// Unlike the single-id update events above, this payload is a list, so one publish can report
    /// changes to several tools.
    /// </summary>
    public class ToolUpdateEvent : CompositePresentationEvent<List<int>>
    {
      public ToolUpdateEvent() : base() { }
    }

    public class PocketUpdateEvent : CompositePresentationEvent<int>
    {
      public PocketUpdateEvent() : base() { }
    }

    /// <summary>
    /// This has a list payload like ToolUpdateEvent, while PocketUpdateEvent above carries a single
    /// int.
    /// </summary>
    public class CompartmentUpdateEvent : CompositePresentationEvent<List<int>>
    {
      public CompartmentUpdateEvent() : base() { }
    }

    /// <summary>
    /// The payload carries two id lists so tool and sensor changes can be published together.
    /// </summary>
    public class MasterToolUpdateEvent : CompositePresentationEvent<(List<int> tools, List<int> sensors)>
    {
      /// <summary>
      /// The tuple names tools and sensors exist only at compile time; subscribers read them as
      /// payload.tools and payload.sensors, or by position.
      /// </summary>
      public MasterToolUpdateEvent() : base() { }
    }

    public class MaintenanceTypeUpdateEvent : CompositePresentationEvent<int>
    {
      public MaintenanceTypeUpdateEvent() : base() { }
    }

    public class UnitUpdateEvent : CompositePresentationEvent<int>
    {
      public UnitUpdateEvent() : base() { }
    }

    public class CertificationUpdateEvent : CompositePresentationEvent<int>
    {
      public CertificationUpdateEvent() : base() { }
    }

    public class StatusTypeUpdateEvent : CompositePresentationEvent<int>
    {
      public StatusTypeUpdateEvent() : base() { }
    }

    public class ShiftUpdateEvent : CompositePresentationEvent<int>
    {
      public ShiftUpdateEvent() : base() { }
    }

    /// <summary>
    /// This has a list payload like ToolUpdateEvent but is a separate type, so ToolUpdateEvent
    /// subscribers are not handed these publishes.
    /// </summary>
    public class DefaultToolUpdateEvent : CompositePresentationEvent<List<int>>
    {
      public DefaultToolUpdateEvent() : base() { }
    }
    
    public class DeviceInventorySyncEvent : CompositePresentationEvent<int>
    {
      public DeviceInventorySyncEvent() : base() { }
    }

    public class LocalFileServerUpdatedEvent : CompositePresentationEvent<int>
    {
      public LocalFileServerUpdatedEvent() : base() { }
    }

    /// <summary>
    /// LocationUpdateEvent, this event and LocationTreeUpdateEvent all carry an int, and
    /// subscribing to one does not deliver the other two.
    /// </summary>
    public class LocationGenericUpdateEvent : CompositePresentationEvent<int>
    {
      public LocationGenericUpdateEvent() : base() { }
    }

    public class LocationTreeUpdateEvent : CompositePresentationEvent<int>
    {
      public LocationTreeUpdateEvent() : base() { }
    }

    public class ProfilesGrantingUpdateEvent : CompositePresentationEvent<int>
    {
      public ProfilesGrantingUpdateEvent() : base() { }
    }

    public class ProfileUpdateEvent : CompositePresentationEvent<int>
    {
      public ProfileUpdateEvent() : base() { }
    }

    /// <summary>
    /// This carries a full WcfEmployee object, while EmployeeUpdateEvent carries only an int.
    /// </summary>
    public class CurrentEmployeeUpdatedEvent : CompositePresentationEvent<WcfEmployee>
    {
      public CurrentEmployeeUpdatedEvent() : base() { }
    }

    /// <summary>
    /// This carries a full WcfLocation object rather than the int used by the location update
    /// events.
    /// </summary>
    public class CurrentLocationUpdatedEvent : CompositePresentationEvent<WcfLocation>
    {
      public CurrentLocationUpdatedEvent() : base() { }
    }

    public class ServiceParametersUpdateEvent : CompositePresentationEvent<WcfServiceParameters>
    {
      public ServiceParametersUpdateEvent() : base() { }
    }

    /// <summary>
    /// The payload is an array of event log entries, so several entries arrive in one publish.
    /// </summary>
    public class EventUpdateEvent : CompositePresentationEvent<WcfEventLog[]>
    {
      public EventUpdateEvent() : base() { }
    }

    public class ReportUpdateEvent : CompositePresentationEvent<int>
    {
      public ReportUpdateEvent() : base() { }
    }

    public class ScheduledReportUpdateEvent : CompositePresentationEvent<int>
    {
      public ScheduledReportUpdateEvent() : base() { }
    }

    public class ToolMaintenanceUpdateEvent : CompositePresentationEvent<int>
    {
      public ToolMaintenanceUpdateEvent() : base() { }
    }

    /// <summary>
    /// This has a list payload, while ToolMaintenanceUpdateEvent carries a single int.
    /// </summary>
    public class MasterMaintenanceUpdateEvent : CompositePresentationEvent<List<int>>
    {
      public MasterMaintenanceUpdateEvent() : base() { }
    }

    public class NotificationUpdateEvent : CompositePresentationEvent<WcfNotificationUpdate>
    {
      public NotificationUpdateEvent() : base() { }
    }

    public class AuditTypeUpdateEvent : CompositePresentationEvent<int>
    {
      public AuditTypeUpdateEvent() : base() { }
    }

    public class CustomizationUpdateEvent : CompositePresentationEvent<int>
    {
      public CustomizationUpdateEvent() : base() { }
    }

    /// <summary>
    /// This has an object payload, while CustomizationUpdateEvent carries an int.
    /// </summary>
    public class CustomizationsRefreshedEvent : CompositePresentationEvent<object>
    {
      public CustomizationsRefreshedEvent() : base() { }
    }

    public class AutomationUpdateEvent : CompositePresentationEvent<int>
    {
      public AutomationUpdateEvent() : base() { }
    }

    public class IssueRuleUpdateEvent : CompositePresentationEvent<int>
    {
      public IssueRuleUpdateEvent() : base() { }
    }

    public class CategoryUpdateEvent : CompositePresentationEvent<int>
    {
      public CategoryUpdateEvent() : base() { }
    }

    /// <summary>
    /// The bool payload is the only data carried with this event.
    /// </summary>
    public class ServiceConnectionStatusUpdatedEvent : CompositePresentationEvent<bool>
    {
      public ServiceConnectionStatusUpdatedEvent() : base() { }
    }

    public class ToolResponsibilityUpdateEvent : CompositePresentationEvent<int>
    {
      public ToolResponsibilityUpdateEvent() : base() { }
    }

    /// <summary>
    /// The bool is the only data carried with this event.
    /// </summary>
    public class ServicePendingUpdatePauseRequestEvent : CompositePresentationEvent<bool>
    {
      public ServicePendingUpdatePauseRequestEvent() : base() { }
    }

    public class BadgeFormatFileDownloaded : CompositePresentationEvent<object>
    {
      public BadgeFormatFileDownloaded() : base() { }
    }

    public class LicenseRefreshedEvent : CompositePresentationEvent<object>
    {
      public LicenseRefreshedEvent() : base() { }
    }

    public class ServiceConnectionPulseEvent : CompositePresentationEvent<bool>
    {
      public ServiceConnectionPulseEvent() : base() { }
    }

    /// <summary>
    /// The payload carries a callback that receives the diagnostic monitor and the tool status the
    /// test expects.
    /// </summary>
    public class ServiceDiagnosticsRequestEvent : CompositePresentationEvent<(Action<DiagnosticTestMonitor> status, ToolStatuses expectedStatus)>
    {
      public ServiceDiagnosticsRequestEvent() : base() { }
    }

    /// <summary>
    /// The payload is an array, so several file transfer requests are delivered in one publish.
    /// </summary>
    public class FileTransferRequestUpdateEvent : CompositePresentationEvent<WcfFileTransferRequest[]>
    {
      public FileTransferRequestUpdateEvent() : base() { }
    }

    /// <summary>
    /// The payload says whether the window reinitialization is hard or soft; IsHardReinit defaults
    /// to false.
    /// </summary>
    public class WindowReinitializeRequestEvent : CompositePresentationEvent<ReinitCustomInfo>
    {
      public WindowReinitializeRequestEvent() : base() { }
    }

    /// <summary>
    /// The default of false means a publisher that leaves the flag unset requests a soft
    /// reinitialization.
    /// </summary>
    public class ReinitCustomInfo
    {
      public bool IsHardReinit { get; set; } = false;
    }

    /// <summary>
    /// The payload is a single string.
    /// </summary>
    public class SoftwareUpdatePendingEvent : CompositePresentationEvent<string>
    {
      public SoftwareUpdatePendingEvent() : base() { }
    }

    public class InvalidateCachedPocketsForDrawerDataEvent : CompositePresentationEvent<int>
    {
      public InvalidateCachedPocketsForDrawerDataEvent() : base() { }
    }

    /// <summary>
    /// The payload is a DeviceOperatingModes value.
    /// </summary>
    public class ChangeDeviceOperatingModeEvent : CompositePresentationEvent<DeviceOperatingModes>
    {
      public ChangeDeviceOperatingModeEvent() : base() { }
    }

    /// <summary>
    /// The payload is a ShutdownRequestInfo object.
    /// </summary>
    public class ShutdownRequestEvent : CompositePresentationEvent<ShutdownRequestInfo>
    {
      public ShutdownRequestEvent() : base() { }
    }

    /// <summary>
    /// The payload is a title and a URL for the QR overlay.
    /// </summary>
    public class QROverlayRequestEvent : CompositePresentationEvent<(string title, string url)>
    {
      /// <summary>
      /// The tuple order is title then url; both are strings, so swapping them still compiles, and
      /// the element names help keep them straight.
      /// </summary>
      public QROverlayRequestEvent() : base() { }
    }

    /// <summary>
    /// UserScanReceivedEvent and ProcessedScanEvent both carry UserScanData, and subscribing to one
    /// does not deliver the other.
    /// </summary>
    public class UserScanReceivedEvent : CompositePresentationEvent<UserScanData>
    {
      public UserScanReceivedEvent() : base() { }
    }

    public class CultureChangedEvent : CompositePresentationEvent<Languages>
    {
      public CultureChangedEvent() : base() { }
    }

    public class ProcessedScanEvent : CompositePresentationEvent<UserScanData>
    {
      public ProcessedScanEvent() : base() { }
    }

    /// <summary>
    /// The scan request, ignore and lock state events each carry only a bool, so their types are
    /// what keep them apart.
    /// </summary>
    public class UserScanRequestEvent : CompositePresentationEvent<bool>
    {
      public UserScanRequestEvent() : base() { }
    }

    public class UserScanIgnoreEvent : CompositePresentationEvent<bool>
    { 
      public UserScanIgnoreEvent() : base() { }
    }

    /// <summary>
    /// The object payload carries no typed data; the event type itself is the request.
    /// </summary>
    public class UserScanClearDataEvent : CompositePresentationEvent<object>
    {
      public UserScanClearDataEvent() : base() { }
    }

    /// <summary>
    /// This carries a SoundInfo object, while SoundStopNagRequestEvent carries a SoundFiles value.
    /// </summary>
    public class SoundRequestEvent : CompositePresentationEvent<SoundInfo>
    {
      public SoundRequestEvent() : base() { }
    }

    public class SoundStopNagRequestEvent : CompositePresentationEvent<SoundFiles>
    {
      public SoundStopNagRequestEvent() : base() { }
    }

    /// <summary>
    /// Log-in completion carries LogInCompleteData, while log-out completion below carries only an
    /// object payload.
    /// </summary>
    public class LogInCompleteEvent : CompositePresentationEvent<LogInCompleteData>
    {
      public LogInCompleteEvent() : base() { }
    }

    public class LogOutCompleteEvent : CompositePresentationEvent<object>
    {
      public LogOutCompleteEvent() : base() { }
    }

    /// <summary>
    /// The payload is a LogInScanRouteRequest object.
    /// </summary>
    public class LogInScanRouteRequestEvent : CompositePresentationEvent<LogInScanRouteRequest>
    {
      public LogInScanRouteRequestEvent() : base() { }
    }

    /// <summary>
    /// This carries the WcfEmployee object itself rather than an employee id.
    /// </summary>
    public class LogInStartEvent : CompositePresentationEvent<WcfEmployee>
    {
      public LogInStartEvent() : base() { }
    }

    /// <summary>
    /// This carries a BatteryControlStatus, while BatteryStatusNoteableChangeEvent carries the
    /// BatteryStatusMonitor object.
    /// </summary>
    public class BatteryStatusUpdatedEvent : CompositePresentationEvent<BatteryControlStatus>
    {
      public BatteryStatusUpdatedEvent() : base() { }
    }

    public class BatteryStatusNoteableChangeEvent : CompositePresentationEvent<BatteryStatusMonitor>
    {
      public BatteryStatusNoteableChangeEvent() : base() { }
    }

    /// <summary>
    /// The payload is an EmbeddedDisplayButtons value.
    /// </summary>
    public class EmbeddedDisplayButtonPressEvent : CompositePresentationEvent<EmbeddedDisplayButtons>
    {
      public EmbeddedDisplayButtonPressEvent() : base() { }
    }

    /// <summary>
    /// Each string in the array is passed to the embedded display as text.
    /// </summary>
    public class EmbeddedDisplayUpdateTextEvent : CompositePresentationEvent<string[]>
    {
      public EmbeddedDisplayUpdateTextEvent() : base() { }
    }

    /// <summary>
    /// The int payload is passed straight to the buzzer request.
    /// </summary>
    public class BuzzerRequestEvent : CompositePresentationEvent<int>
    {
      public BuzzerRequestEvent() : base() { }

      /// <summary>
      /// Publishers can pass BuzzerRequestEvent.BuzzerParameter.AccessDenied instead of a bare
      /// literal for the int payload.
      /// </summary>
      public static class BuzzerParameter
      {
        /// <summary>
        /// As a const, this value is compiled into each caller that uses it, so changing it means
        /// rebuilding those callers.
        /// </summary>
        public const int AccessDenied = 1;
      }
    }

    /// <summary>
    /// The bool is the only data carried with this event.
    /// </summary>
    public class SpontaneousLockStateChangeEvent : CompositePresentationEvent<bool>
    {
      public SpontaneousLockStateChangeEvent() : base() { }
    }
  }
}
