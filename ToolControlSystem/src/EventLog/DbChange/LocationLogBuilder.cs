/*
 * Turns location edits, parent links, configuration removal and device events into WcfEventLog
 * entries, keeping no state between calls. Every method starts from the private Create, which
 * files the entry with the location as source under its parent. The method then adds what its
 * action needs: a was/is text, template ids, the new or old parent as destination and data id, or
 * a device id. Device entries pass the inventory location id as the location, so one id fills both
 * the source and DeviceID.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for location changes, including the devices and configurations that
    /// belong to a location. Each entry is filed under the location and its logging parent.
    /// </summary>
    public static class LocationLogBuilder
    {
        /// <summary>
        /// employeeId is nullable so device-reported events can be built without an actor. A null
        /// eventTime becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int? employeeId, int locationId, int parentLocationId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = data
            };
        }

        /// <summary>
        /// Added, Deactivated and Reactivated differ only in the action and carry no data text.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int locationId, int parentLocationId)
            => Create(LogActions.LocationAdded, eventTime, employeeId, locationId, parentLocationId);

        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int locationId, int parentLocationId)
            => Create(LogActions.LocationDeactivated, eventTime, employeeId, locationId, parentLocationId);

        public static WcfEventLog Reactivated(DateTime? eventTime, int employeeId, int locationId, int parentLocationId)
            => Create(LogActions.LocationReactivated, eventTime, employeeId, locationId, parentLocationId);

        /// <summary>
        /// The location type is written by its enum name.
        /// </summary>
        public static WcfEventLog LocationTypeSet(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, LocationTypes locationType)
            => Create(LogActions.LocationTypeSet, eventTime, employeeId, locationId, parentLocationId, locationType.ToString());

        /// <summary>
        /// Here parentLocationId comes after the was/is values, while Create takes it before the
        /// data. Positional callers must keep the two orders apart.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int locationId, string nameWas, string nameIs, int parentLocationId)
            => Create(LogActions.LocationNameChanged, eventTime, employeeId, locationId, parentLocationId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        public static WcfEventLog CustomIdChanged(DateTime? eventTime, int employeeId, int locationId, string customIdWas, string customIdIs, int parentLocationId)
            => Create(LogActions.LocationCustomIdChanged, eventTime, employeeId, locationId, parentLocationId, EventLog.FormatDataFieldForChange(customIdWas, customIdIs));

        public static WcfEventLog NotesChanged(DateTime? eventTime, int employeeId, int locationId, string notesWas, string notesIs, int parentLocationId)
            => Create(LogActions.LocationNotesChanged, eventTime, employeeId, locationId, parentLocationId, EventLog.FormatDataFieldForChange(notesWas, notesIs));

        /// <summary>
        /// The template ids go into DataIDWas and DataIDIs and their names into Data.
        /// </summary>
        public static WcfEventLog TemplateChanged(DateTime? eventTime, int employeeId, int locationId, int? templateIdWas, int? templateIdIs, string templateNameWas, string templateNameIs, int parentLocationId)
        {
            // For example, template 3 named Shop replaced by none gives DataIDWas 3, DataIDIs
            // null, and Data built from "Shop" and a null name.
            var log = Create(LogActions.LocationTemplateChanged, eventTime, employeeId, locationId, parentLocationId, EventLog.FormatDataFieldForChange(templateNameWas, templateNameIs));
            // The data type marks DataIDWas and DataIDIs as template ids rather than location ids.
            log.DataType = EventLogDataTypes.LocationTemplates;
            log.DataIDWas = templateIdWas;
            log.DataIDIs = templateIdIs;
            return log;
        }

        #region Parent

        /// <summary>
        /// The parent location is the destination and also goes into DataIDIs, typed as a location
        /// id.
        /// </summary>
        public static WcfEventLog ParentAdded(DateTime? eventTime, int employeeId, int locationId, int parentId, int parentLocationId)
        {
            // The moved location stays the source; the new parent becomes the destination.
            var log = Create(LogActions.LocationParentAdded, eventTime, employeeId, locationId, parentLocationId);
            log.LocationDestID = parentId;
            log.DataType = EventLogDataTypes.LocationId;
            log.DataIDIs = parentId;
            return log;
        }

        public static WcfEventLog ParentRemoved(DateTime? eventTime, int employeeId, int locationId, int parentId, int parentLocationId)
        {
            // Same shape as ParentAdded, so the removed parent is also written as the destination.
            var log = Create(LogActions.LocationParentRemoved, eventTime, employeeId, locationId, parentLocationId);
            log.LocationDestID = parentId;
            log.DataType = EventLogDataTypes.LocationId;
            // Removal fills DataIDWas rather than DataIDIs, so the old parent shows as the prior
            // value and no current value is set.
            log.DataIDWas = parentId;
            return log;
        }

        #endregion Parent

        /// <summary>
        /// Only the action marks the removal; no configuration id or data is recorded.
        /// </summary>
        public static WcfEventLog ConfigRemoved(DateTime? eventTime, int employeeId, int locationId, int parentLocationId)
            => Create(LogActions.LocationConfigRemoved, eventTime, employeeId, locationId, parentLocationId);

        #region Device

        /// <summary>
        /// The device is identified by its inventory location; the serial number goes into Data.
        /// </summary>
        public static WcfEventLog DeviceAdded(DateTime? eventTime, int employeeId, int inventoryLocationId, string serialNumber, int parentLocationId)
        {
            // The serial number is written as Data as given, with no was/is pair.
            var log = Create(LogActions.DeviceAdded, eventTime, employeeId, inventoryLocationId, parentLocationId, serialNumber);
            // The same inventory location id also fills LocationSourceID through Create.
            log.DeviceID = inventoryLocationId;
            return log;
        }

        /// <summary>
        /// Reported by the device itself, so no employee is recorded.
        /// </summary>
        public static WcfEventLog DeviceSoftwareVersionChanged(DateTime? eventTime, int inventoryLocationId, string versionWas, string versionIs, int parentLocationId)
        {
            // The old and new versions are compared as plain strings, so Data shows them exactly
            // as passed in.
            var log = Create(LogActions.DeviceSoftwareVersionChanged, eventTime, null, inventoryLocationId, parentLocationId, EventLog.FormatDataFieldForChange(versionWas, versionIs));
            log.DeviceID = inventoryLocationId;
            return log;
        }

        #endregion Device
    }
}
