/*
 * Turns issued-tool changes into WcfEventLog entries, keeping no state between calls. Every public
 * method goes through the private Create. Create copies the tool, affected employee, work
 * location, sublocation and work order from a WcfIssuedTool, and files the entry with the tool's
 * home location and its parent as source. Each public method then adds what its action needs:
 * quantity, session and device for issue and return, a status id for a bad status, or a was/is
 * text from EventLog.FormatDataFieldForChange for edits. Each call returns a new entry for the
 * caller to write.
 */
using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for issuing, returning and editing issued tools. The tool's home
    /// location is the source; the employee, work location, sublocation and work order the tool is
    /// issued to come from the issued tool record.
    /// </summary>
    public static class IssuedToolLogBuilder
    {
        /// <summary>
        /// Shared factory for every entry here. issuedTool is read field by field, so it must not
        /// be null. A null eventTime is replaced by the current UTC time. employeeId is nullable so
        /// BadStatus can pass no actor. DataType starts as IssuedTools, and methods that need
        /// another type overwrite it afterward.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int? employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, string data = null)
        {
            // ParentDestID comes from the workLocationParentId argument, which may be null, and
            // not from the issued tool record. LocationDestID, by contrast, is
            // issuedTool.LocationId.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ToolId = issuedTool.ToolId,
                LocationSourceID = toolHomeLocationId,
                ParentSourceID = toolHomeParentId,
                AffectedEmployeeId = issuedTool.EmployeeId,
                LocationDestID = issuedTool.LocationId,
                ParentDestID = workLocationParentId,
                LocationGenericID = issuedTool.GenericId,
                WorkOrder = issuedTool.WorkOrder,
                DataType = EventLogDataTypes.IssuedTools,
                Data = data
            };
        }

        #region Issue and return

        /// <summary>
        /// The issued quantity goes into Quantity. An admin override is logged under its own
        /// action, in addition to the ordinary entry the caller also writes.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, decimal quantity, int? sessionId, int deviceLocationId, bool isAdminOverride = false)
        {
            // The admin-override flag only changes the action. Every other field is filled the
            // same way as an ordinary issue.
            var log = Create(isAdminOverride ? LogActions.IssuedToolAddedAdminOverride : LogActions.IssuedToolAdded, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);
            // Create has no parameters for quantity, session or device, so they are set here on
            // the returned entry. Quantity is the amount issued.
            log.Quantity = quantity;
            // sessionId may be null. The device location is always required.
            log.SessionID = sessionId;
            log.DeviceID = deviceLocationId;
            return log;
        }

        /// <summary>
        /// The returned quantity goes into Quantity, and Data shows the issued quantity before and
        /// after the return, e.g. "3" to "2" when one of three is returned.
        /// </summary>
        public static WcfEventLog Returned(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, decimal quantityReturned, decimal quantityWas, int? sessionId, int deviceLocationId, bool isAdminOverride = false)
        {
            // Both sides are formatted with InvariantCulture, so a decimal point is always '.'.
            // Decimal keeps its scale. For example, quantityWas 5.00 with 2 returned gives a Data
            // change from "5.00" to "3.00".
            var log = Create(isAdminOverride ? LogActions.IssuedToolReturnedAdminOverride : LogActions.IssuedToolReturned, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId,
                EventLog.FormatDataFieldForChange(quantityWas.ToString(CultureInfo.InvariantCulture), (quantityWas - quantityReturned).ToString(CultureInfo.InvariantCulture)));
            // Quantity holds the amount returned, not what is left. The remaining amount appears
            // only in the Data text.
            log.Quantity = quantityReturned;
            log.SessionID = sessionId;
            log.DeviceID = deviceLocationId;
            return log;
        }

        /// <summary>
        /// A bad status the issuing employee confirmed; the status id goes into DataIDIs.
        /// </summary>
        public static WcfEventLog BadStatus(DateTime? eventTime, int? employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, int? sessionId, int deviceLocationId, int statusId)
        {
            // The caller may have no employee to record, so employeeId is nullable here and passed
            // straight through.
            var log = Create(LogActions.IssuedToolBadStatus, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);
            // Overwrites the IssuedTools type that Create set, so that DataIDIs is read as a
            // status id rather than an issued-tool value.
            log.DataType = EventLogDataTypes.StatusType;
            log.DataIDIs = statusId;
            log.SessionID = sessionId;
            log.DeviceID = deviceLocationId;
            return log;
        }

        #endregion Issue and return

        #region Edits

        /// <summary>
        /// Takes the current record, so the new work location lands in LocationDestID. Its
        /// counterpart, LocationRemoved, takes the previous record instead.
        /// </summary>
        public static WcfEventLog LocationAdded(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolLocationAdded, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// Takes the previous issued record, so its location is the one written.
        /// </summary>
        public static WcfEventLog LocationRemoved(DateTime? eventTime, int employeeId, WcfIssuedTool previousIssuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolLocationRemoved, eventTime, employeeId, previousIssuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// AffectedEmployeeId is read from issuedTool.EmployeeId, so the record passed in must
        /// already name the new employee.
        /// </summary>
        public static WcfEventLog EmployeeAdded(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolEmployeeAdded, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// The previous employee replaces the current one as the affected employee.
        /// </summary>
        public static WcfEventLog EmployeeRemoved(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, int employeeIdWas)
        {
            // Create fills every field from the current record, including the current employee.
            var log = Create(LogActions.IssuedToolEmployeeRemoved, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);
            // Only the affected employee is replaced by the previous one. Destination, sublocation
            // and work order stay those of the current record.
            log.AffectedEmployeeId = employeeIdWas;
            return log;
        }

        /// <summary>
        /// The sublocation goes into LocationGenericID from the record passed in, so the current
        /// record gives the new sublocation.
        /// </summary>
        public static WcfEventLog GenericAdded(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolGenericAdded, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// Passing the previous record makes LocationGenericID the removed sublocation. The
        /// destination, employee and work order then also come from that older record.
        /// </summary>
        public static WcfEventLog GenericRemoved(DateTime? eventTime, int employeeId, WcfIssuedTool previousIssuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolGenericRemoved, eventTime, employeeId, previousIssuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// Carries no extra fields or data; only the action tells this entry apart.
        /// </summary>
        public static WcfEventLog InTransitDisabled(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId)
            => Create(LogActions.IssuedToolInTransitDisabled, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId);

        /// <summary>
        /// Times are written in the invariant sortable form, e.g. 2024-01-31T13:45:00.
        /// </summary>
        public static WcfEventLog IssuedTimeChanged(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, DateTime issuedTimeWas)
            => Create(LogActions.IssuedToolIssuedTimeChanged, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId,
                EventLog.FormatDataFieldForChange(issuedTimeWas.ToString("s", CultureInfo.InvariantCulture), issuedTool.IssuedTime.ToString("s", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Only the old quantity is passed in; the new one is read from issuedTool.Quantity.
        /// </summary>
        public static WcfEventLog QuantityChanged(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, decimal quantityWas)
        {
            // For example, quantityWas 4 with the record now at 6 gives a Data change from "4" to
            // "6".
            var log = Create(LogActions.IssuedToolQuantityChanged, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId,
                EventLog.FormatDataFieldForChange(quantityWas.ToString(CultureInfo.InvariantCulture), issuedTool.Quantity.ToString(CultureInfo.InvariantCulture)));
            // Here Quantity holds the new total, unlike Returned, where it holds the amount taken
            // back.
            log.Quantity = issuedTool.Quantity;
            return log;
        }

        /// <summary>
        /// The new work order is read from the record, so only the old value is passed in. The
        /// record must already carry the change.
        /// </summary>
        public static WcfEventLog WorkOrderChanged(DateTime? eventTime, int employeeId, WcfIssuedTool issuedTool, int toolHomeLocationId, int toolHomeParentId, int? workLocationParentId, string workOrderWas)
            => Create(LogActions.IssuedToolWorkOrderChanged, eventTime, employeeId, issuedTool, toolHomeLocationId, toolHomeParentId, workLocationParentId, EventLog.FormatDataFieldForChange(workOrderWas, issuedTool.WorkOrder));

        #endregion Edits
    }
}
