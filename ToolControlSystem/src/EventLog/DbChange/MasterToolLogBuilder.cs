/*
 * Turns each kind of master tool change into a new WcfEventLog entry for the event log. Every
 * public method picks one LogActions value and hands it to the private Create, which fills the
 * fields all these entries share. For field edits, the old and new strings first go through
 * EventLog.FormatDataFieldForChange in old-then-new order. The class keeps no state, so the
 * methods can be called in any order, and each call returns a fresh entry.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for master tool changes. Every entry is filed under the root location
    /// with the master tool id in DataIDIs.
    /// </summary>
    public static class MasterToolLogBuilder
    {
        /// <summary>
        /// Shared by every public method here. A null eventTime becomes DateTime.UtcNow at the
        /// moment of the call, so a caller passing null gets the build time rather than the time of
        /// the change. Data stays null for actions that carry no details.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int masterToolId, string data = null)
        {
            // Only ParentSourceID and DataIDIs tie the entry to anything; LocationSourceID and
            // DataIDWas are not assigned, and DataType tells readers that DataIDIs holds a master
            // tool id.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.MasterToolId,
                DataIDIs = masterToolId,
                Data = data
            };
        }

        /// <summary>
        /// These four record only the action and the tool; Data is null, so nothing describes what
        /// the tool looked like.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int masterToolId) => Create(LogActions.MasterToolAdded, eventTime, employeeId, masterToolId);
        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int masterToolId) => Create(LogActions.MasterToolDeactivated, eventTime, employeeId, masterToolId);
        public static WcfEventLog Reactivated(DateTime? eventTime, int employeeId, int masterToolId) => Create(LogActions.MasterToolReactivated, eventTime, employeeId, masterToolId);
        /// <summary>
        /// Only the fact of the image update is recorded, not what the image became.
        /// </summary>
        public static WcfEventLog ImageUpdatedChanged(DateTime? eventTime, int employeeId, int masterToolId) => Create(LogActions.MasterToolImageUpdated, eventTime, employeeId, masterToolId);

        /// <summary>
        /// Records the issue behaviour a new master tool starts with, by its enum name.
        /// </summary>
        public static WcfEventLog IssueBehaviorSet(DateTime? eventTime, int employeeId, int masterToolId, string issueBehavior)
            => Create(LogActions.MasterToolIssueBehaviorSet, eventTime, employeeId, masterToolId, issueBehavior);

        /// <summary>
        /// The caller converts the description, part number, issue unit, verification and tolerance
        /// to strings. The caller also decides how a null or empty side is shown; the values are
        /// passed old first, new second.
        /// </summary>
        public static WcfEventLog DescriptionChanged(DateTime? eventTime, int employeeId, int masterToolId, string descriptionWas, string descriptionIs)
            => Create(LogActions.MasterToolDescriptionChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(descriptionWas, descriptionIs));

        public static WcfEventLog PartNumberChanged(DateTime? eventTime, int employeeId, int masterToolId, string partNumberWas, string partNumberIs)
            => Create(LogActions.MasterToolPartNumberChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(partNumberWas, partNumberIs));

        public static WcfEventLog IssueUnitChanged(DateTime? eventTime, int employeeId, int masterToolId, string unitWas, string unitIs)
            => Create(LogActions.MasterToolIssueUnitChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(unitWas, unitIs));

        /// <summary>
        /// Issue and return verification produce the same Data shape, so a reader tells them apart
        /// only by Action.
        /// </summary>
        public static WcfEventLog IssueVerifyChanged(DateTime? eventTime, int employeeId, int masterToolId, string verificationWas, string verificationIs)
            => Create(LogActions.MasterToolIssueVerifyChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(verificationWas, verificationIs));

        public static WcfEventLog ReturnVerifyChanged(DateTime? eventTime, int employeeId, int masterToolId, string verificationWas, string verificationIs)
            => Create(LogActions.MasterToolReturnVerifyChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(verificationWas, verificationIs));

        /// <summary>
        /// Tolerance arrives as text, so any rounding is the caller's; for example, "0.5" and
        /// "0.75" are passed on exactly as given.
        /// </summary>
        public static WcfEventLog DefaultToleranceChanged(DateTime? eventTime, int employeeId, int masterToolId, string toleranceWas, string toleranceIs)
            => Create(LogActions.MasterToolDefaultToleranceChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChange(toleranceWas, toleranceIs));

        /// <summary>
        /// The flag picks between two actions instead of being written into Data. True yields
        /// MasterToolRecordChildEventsEnabled and false yields MasterToolRecordChildEventsDisabled,
        /// so the entry carries no old value.
        /// </summary>
        public static WcfEventLog RecordChildEventsChanged(DateTime? eventTime, int employeeId, int masterToolId, bool newValue)
            => Create(newValue ? LogActions.MasterToolRecordChildEventsEnabled : LogActions.MasterToolRecordChildEventsDisabled, eventTime, employeeId, masterToolId);

        /// <summary>
        /// Same mapping as above: true gives the Enabled action, false the Disabled one, and Data
        /// stays null.
        /// </summary>
        public static WcfEventLog StatusOnKitMismatchChanged(DateTime? eventTime, int employeeId, int masterToolId, bool newValue)
            => Create(newValue ? LogActions.MasterToolStatusOnKitMismatchEnabled : LogActions.MasterToolStatusOnKitMismatchDisabled, eventTime, employeeId, masterToolId);

        /// <summary>
        /// The field name acts as the label, followed by the old and new values.
        /// </summary>
        public static WcfEventLog UserDefinedFieldChanged(DateTime? eventTime, int employeeId, int masterToolId, string fieldName, string valueWas, string valueIs)
            => Create(LogActions.MasterToolUserDefinedFieldChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(fieldName, valueWas, valueIs));
    }
}
