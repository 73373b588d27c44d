using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for tool instance changes. Each entry names the tool and is filed under
    /// the tool's home location and that location's logging parent.
    /// </summary>
    public static class ToolLogBuilder
    {
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int toolId, int? homeLocationId, int? parentLocationId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ToolId = toolId,
                LocationSourceID = homeLocationId,
                ParentSourceID = parentLocationId,
                Data = data
            };
        }

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId)
            => Create(LogActions.ToolAdded, eventTime, employeeId, toolId, homeLocationId, parentLocationId);

        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId)
            => Create(LogActions.ToolDeactivated, eventTime, employeeId, toolId, homeLocationId, parentLocationId);

        public static WcfEventLog Reactivated(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId)
            => Create(LogActions.ToolReactivated, eventTime, employeeId, toolId, homeLocationId, parentLocationId);

        public static WcfEventLog CustomIdChanged(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, string customIdWas, string customIdIs, int parentLocationId)
            => Create(LogActions.ToolCustomIdChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChange(customIdWas, customIdIs));

        public static WcfEventLog SerialNumberChanged(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, string serialNumberWas, string serialNumberIs, int parentLocationId)
            => Create(LogActions.ToolSerialNumberChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChange(serialNumberWas, serialNumberIs));

        public static WcfEventLog QuantityChanged(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, string quantityWas, string quantityIs, int parentLocationId)
            => Create(LogActions.ToolQuantityChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChange(quantityWas, quantityIs));

        #region UserDefinedFields

        /// <summary>
        /// The field's configured title acts as the label, followed by the old and new values.
        /// </summary>
        public static WcfEventLog UserDefinedField01Change(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, string fieldTitle, string valueWas, string valueIs, int parentLocationId)
            => Create(LogActions.ToolUserDefinedField01Changed, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChangeWithLabel(fieldTitle, valueWas, valueIs));

        public static WcfEventLog UserDefinedField02Change(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, string fieldTitle, string valueWas, string valueIs, int parentLocationId)
            => Create(LogActions.ToolUserDefinedField02Changed, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChangeWithLabel(fieldTitle, valueWas, valueIs));

        /// <summary>
        /// For the user-defined field table; unlike the two fixed fields above, the parent location
        /// comes before the field name here.
        /// </summary>
        public static WcfEventLog UserDefinedFieldChanged(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId, string fieldName, string valueWas, string valueIs)
            => Create(LogActions.ToolUserDefinedFieldChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId, EventLog.FormatDataFieldForChangeWithLabel(fieldName, valueWas, valueIs));

        #endregion UserDefinedFields

        #region ColorTag

        /// <summary>
        /// The color tag number is written as plain digits.
        /// </summary>
        public static WcfEventLog ColorTagAdded(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int colorTag, int parentLocationId)
            => Create(LogActions.ToolColorTagAdded, eventTime, employeeId, toolId, homeLocationId, parentLocationId, colorTag.ToString());

        public static WcfEventLog ColorTagDeleted(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int colorTag, int parentLocationId)
            => Create(LogActions.ToolColorTagDeleted, eventTime, employeeId, toolId, homeLocationId, parentLocationId, colorTag.ToString());

        #endregion ColorTag

        /// <summary>
        /// The master tool ids go into DataIDWas and DataIDIs, typed as master tool ids.
        /// </summary>
        public static WcfEventLog MasterToolChanged(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int masterToolIdWas, int masterToolIdIs, int parentLocationId)
        {
            var log = Create(LogActions.ToolMasterToolChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId);
            log.DataType = EventLogDataTypes.MasterToolId;
            log.DataIDWas = masterToolIdWas;
            log.DataIDIs = masterToolIdIs;
            return log;
        }

        /// <summary>
        /// The pocket ids go into DataIDWas and DataIDIs; either is null when the tool had no
        /// pocket before or after. The device holding the pocket is recorded as DeviceID.
        /// </summary>
        public static WcfEventLog PocketIdChanged(DateTime? eventTime, int employeeId, int toolId, int? pocketIdWas, int? pocketIdIs, int homeLocationId, int parentLocationId, int? sessionId, int? deviceLocationId)
        {
            var log = Create(LogActions.ToolPocketChanged, eventTime, employeeId, toolId, homeLocationId, parentLocationId);
            log.DataType = EventLogDataTypes.Pockets;
            log.DataIDWas = pocketIdWas;
            log.DataIDIs = pocketIdIs;
            log.SessionID = sessionId;
            log.DeviceID = deviceLocationId;
            return log;
        }

        /// <summary>
        /// The old home location is the source and the new one the destination, each with its
        /// logging parent. A new tool has no old home, so both source values are null.
        /// </summary>
        public static WcfEventLog HomeLocationChanged(DateTime? eventTime, int employeeId, int toolId, int? homeLocationIdWas, int? homeParentIdWas, int homeLocationIdIs, int homeParentIdIs)
        {
            var log = Create(LogActions.ToolHomeLocationChanged, eventTime, employeeId, toolId, homeLocationIdWas, homeParentIdWas);
            log.LocationDestID = homeLocationIdIs;
            log.ParentDestID = homeParentIdIs;
            return log;
        }
    }
}
