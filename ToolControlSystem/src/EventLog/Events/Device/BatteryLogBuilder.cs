/*
 * Builds battery event log entries through eventInfo.CreateEventLogDeviceLoggedOut, so no
 * logged-in employee is attached. Each single-slot event goes through one shared Create, which
 * pairs the slot name with the battery serial number in Data. The power fault event instead joins
 * the names of several slots into one Data string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds battery events for a device. A battery slot is named like "2" or "UPS 1", and Data
    /// holds the slot followed by the battery serial number.
    /// </summary>
    public static class BatteryLogBuilder
    {
        /// <summary>
        /// The slot number is appended as it is, with no padding or offset: slot 2 with upsSlot
        /// true gives "UPS 2", and with upsSlot false gives "2".
        /// </summary>
        private static string SlotName(int slot, bool upsSlot) => (upsSlot ? "UPS " : "") + slot;

        /// <summary>
        /// eventTime is passed on unchanged, so a null is handled by CreateEventLogDeviceLoggedOut.
        /// FormatDataFieldForNameWithLabel decides how the slot label and serial number are laid
        /// out.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo)
            => eventInfo.CreateEventLogDeviceLoggedOut(action, eventTime, EventLog.FormatDataFieldForNameWithLabel(SlotName(slot, upsSlot), serialNumber));

        /// <summary>
        /// These five methods differ only in the LogActions value. A new per-slot battery event
        /// needs just another line of the same form.
        /// </summary>
        public static WcfEventLog Inserted(DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo) => Create(LogActions.BatteryInserted, eventTime, serialNumber, slot, upsSlot, eventInfo);
        public static WcfEventLog Ejected(DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo) => Create(LogActions.BatteryEjected, eventTime, serialNumber, slot, upsSlot, eventInfo);
        public static WcfEventLog BatteryChargeError(DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo) => Create(LogActions.BatteryChargeError, eventTime, serialNumber, slot, upsSlot, eventInfo);
        public static WcfEventLog BatteryFailedError(DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo) => Create(LogActions.BatteryFailedError, eventTime, serialNumber, slot, upsSlot, eventInfo);
        public static WcfEventLog DataInvalid(DateTime? eventTime, string serialNumber, int slot, bool upsSlot, EventLogInfo eventInfo) => Create(LogActions.BatteryDataInvalid, eventTime, serialNumber, slot, upsSlot, eventInfo);

        /// <summary>
        /// One entry for all slots reporting a power fault, listed in Data, e.g. "1, UPS 2".
        /// </summary>
        public static WcfEventLog BatteryPowerFaultError(DateTime? eventTime, List<(bool upsSlot, int slot)> slots, EventLogInfo eventInfo)
            => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.BatteryPowerFaultError, eventTime, string.Join(", ", slots.Select(s => SlotName(s.slot, s.upsSlot))));
    }
}
