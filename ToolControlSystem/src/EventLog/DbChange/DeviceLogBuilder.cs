/*
 * Builds event log records for a device, identified by its inventory location id, through one
 * private factory. Settings changes made by an employee record that employee. Hardware and OS
 * changes pass a null employee. Each change stores an old/new pair from EventLog's change
 * formatter. MAC address entries bypass the factory and go through the supplied EventLogInfo
 * instead.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a device's settings and hardware details. The device is identified
    /// by its inventory location.
    /// </summary>
    public static class DeviceLogBuilder
    {
        /// <summary>
        /// employeeId is nullable only here so device-reported changes can pass null. The inventory
        /// location id fills both LocationSourceID and DeviceID, so a query on either field finds
        /// the entry.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int? employeeId, int inventoryLocationId, int parentLocationId, string data)
        {
            // A null eventTime becomes the current UTC time; the parent location is stored as
            // ParentSourceID.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = inventoryLocationId,
                ParentSourceID = parentLocationId,
                DeviceID = inventoryLocationId,
                Data = data
            };
        }

        /// <summary>
        /// The tolerance arrives already as strings, so Data shows the caller's own text for the
        /// old and new values.
        /// </summary>
        public static WcfEventLog DefaultToleranceChanged(DateTime? eventTime, int employeeId, int inventoryLocationId, int parentLocationId, string toleranceWas, string toleranceIs)
            => Create(LogActions.DeviceDefaultToleranceChanged, eventTime, employeeId, inventoryLocationId, parentLocationId, EventLog.FormatDataFieldForChange(toleranceWas, toleranceIs));

        /// <summary>
        /// The hardware details below are reported by the device itself, so no employee is
        /// recorded.
        /// </summary>
        public static WcfEventLog PcInfoChanged(DateTime? eventTime, int inventoryLocationId, int parentLocationId, string pcInfoWas, string pcInfoIs)
            => Create(LogActions.DevicePcInfoChanged, eventTime, null, inventoryLocationId, parentLocationId, EventLog.FormatDataFieldForChange(pcInfoWas, pcInfoIs));

        /// <summary>
        /// Same shape as PcInfoChanged, with a null employee and an old/new pair in Data.
        /// </summary>
        public static WcfEventLog OsVersionChanged(DateTime? eventTime, int inventoryLocationId, int parentLocationId, string osVersionWas, string osVersionIs)
            => Create(LogActions.DeviceOsVersionChanged, eventTime, null, inventoryLocationId, parentLocationId, EventLog.FormatDataFieldForChange(osVersionWas, osVersionIs));

        /// <summary>
        /// Same shape again; only the action differs from the other hardware entries.
        /// </summary>
        public static WcfEventLog HwInfoChanged(DateTime? eventTime, int inventoryLocationId, int parentLocationId, string hwInfoWas, string hwInfoIs)
            => Create(LogActions.DeviceHwInfoChanged, eventTime, null, inventoryLocationId, parentLocationId, EventLog.FormatDataFieldForChange(hwInfoWas, hwInfoIs));

        /// <summary>
        /// Written by the device at start-up, one entry per network adapter address.
        /// </summary>
        public static WcfEventLog WiredMacAddress(EventLogInfo eventInfo, string macAddress) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.DeviceWiredMacAddress, null, macAddress);
        /// <summary>
        /// Identical to WiredMacAddress apart from the action. The address is passed as text, and
        /// the second argument is null in both methods.
        /// </summary>
        public static WcfEventLog WirelessMacAddress(EventLogInfo eventInfo, string macAddress) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.DeviceWirelessMacAddress, null, macAddress);
    }
}
