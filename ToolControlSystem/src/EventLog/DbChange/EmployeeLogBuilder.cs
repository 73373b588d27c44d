/*
 * Builds event log records for changes to an employee record. Every method starts from one private
 * factory that fills in the acting employee, the affected employee and that employee's home
 * location, with Data optional. Some methods then set more fields on the returned object before
 * handing it back. Home location entries copy the location into the destination fields, group
 * entries set GroupID, and location profile entries pass through GroupLogBuilder.AtLocation. Shift
 * entries add typed old and new ids. Text changes store an old/new pair made by
 * FormatDataFieldForChange, and contact detail changes store no values at all.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for employee record changes. The changed employee is the affected
    /// employee, filed under its home location.
    /// </summary>
    public static class EmployeeLogBuilder
    {
        /// <summary>
        /// data defaults to null, so entries that record only the fact of a change can omit it. A
        /// null eventTime becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string data = null)
        {
            // The home location goes into ParentAffEmpID.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ParentAffEmpID = homeLocationId,
                Data = data
            };
        }

        /// <summary>
        /// No Data is written; the affected employee id identifies the new record.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        /// <summary>
        /// Deactivated and Reactivated carry no Data, so the action alone tells the state.
        /// </summary>
        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeDeactivated, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        /// <summary>
        /// Counterpart of Deactivated with only the action changed.
        /// </summary>
        public static WcfEventLog Reactivated(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeReactivated, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        /// <summary>
        /// Old and new names are combined into one Data string.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string nameWas, string nameIs)
            => Create(LogActions.EmployeeNameChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// Languages are recorded as the caller's strings, in the same old/new form as the name.
        /// </summary>
        public static WcfEventLog LanguageChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string languageWas, string languageIs)
            => Create(LogActions.EmployeeLanguageChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(languageWas, languageIs));

        /// <summary>
        /// No image data or reference is stored; the entry records only that the image changed.
        /// </summary>
        public static WcfEventLog ImageUpdatedChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeImageUpdated, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        #region HomeLocation

        /// <summary>
        /// The home location is also the destination, so a move reads as a removal from the old
        /// location followed by an addition to the new one.
        /// </summary>
        public static WcfEventLog HomeLocationAdded(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
        {
            // The factory has already put homeLocationId into ParentAffEmpID.
            var log = Create(LogActions.EmployeeHomeLocationAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId);
            // The same id is also copied into the destination fields, so one location id fills
            // three fields.
            log.LocationDestID = homeLocationId;
            log.ParentDestID = homeLocationId;
            // The same instance is returned after changes, not a copy.
            return log;
        }

        /// <summary>
        /// Same field layout as HomeLocationAdded with only the action changed; homeLocationId is
        /// the location being removed.
        /// </summary>
        public static WcfEventLog HomeLocationRemoved(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
        {
            // Built the same way as in HomeLocationAdded.
            var log = Create(LogActions.EmployeeHomeLocationRemoved, eventTime, employeeId, affectedEmployeeId, homeLocationId);
            // The destination fields get the removed location, matching the layout of the
            // addition.
            log.LocationDestID = homeLocationId;
            log.ParentDestID = homeLocationId;
            return log;
        }

        #endregion HomeLocation

        #region Groups and profiles

        /// <summary>
        /// Group membership: the group goes into GroupID.
        /// </summary>
        public static WcfEventLog GroupAdded(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int groupId)
            => InGroup(Create(LogActions.EmployeeGroupAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId), groupId);

        /// <summary>
        /// Counterpart of GroupAdded with only the action changed.
        /// </summary>
        public static WcfEventLog GroupRemoved(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int groupId)
            => InGroup(Create(LogActions.EmployeeGroupRemoved, eventTime, employeeId, affectedEmployeeId, homeLocationId), groupId);

        /// <summary>
        /// Sets GroupID on the given record and returns that same object, so it can wrap a Create
        /// call inside an expression-bodied method.
        /// </summary>
        private static WcfEventLog InGroup(WcfEventLog log, int groupId)
        {
            // Any earlier GroupID on the record is overwritten.
            log.GroupID = groupId;
            return log;
        }

        /// <summary>
        /// GroupLogBuilder.AtLocation receives the built record together with the location and
        /// profile ids, and its result is returned as is.
        /// </summary>
        public static WcfEventLog LocationProfileAdded(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int locationId, int profileId)
            => GroupLogBuilder.AtLocation(Create(LogActions.EmployeeLocationProfileAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId), locationId, profileId);

        /// <summary>
        /// Counterpart of LocationProfileAdded with only the action changed.
        /// </summary>
        public static WcfEventLog LocationProfileRemoved(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int locationId, int profileId)
            => GroupLogBuilder.AtLocation(Create(LogActions.EmployeeLocationProfileRemoved, eventTime, employeeId, affectedEmployeeId, homeLocationId), locationId, profileId);

        #endregion Groups and profiles

        /// <summary>
        /// Carrier and cell phone are contact details, so only the fact of a change is recorded.
        /// </summary>
        public static WcfEventLog CarrierChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeCarrierChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        /// <summary>
        /// Like CarrierChanged, this passes no data, so Data stays null.
        /// </summary>
        public static WcfEventLog CellPhoneChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
            => Create(LogActions.EmployeeCellPhoneChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId);

        /// <summary>
        /// Unlike carrier and phone, the email addresses are written as an old/new pair in Data.
        /// </summary>
        public static WcfEventLog EmailChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string emailWas, string emailIs)
            => Create(LogActions.EmployeeEmailChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(emailWas, emailIs));

        /// <summary>
        /// Custom ids are written as an old/new pair.
        /// </summary>
        public static WcfEventLog CustomIdChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string customIdWas, string customIdIs)
            => Create(LogActions.EmployeeCustomIdChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(customIdWas, customIdIs));

        /// <summary>
        /// Usernames are written as an old/new pair.
        /// </summary>
        public static WcfEventLog UsernameChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string userNameWas, string userNameIs)
            => Create(LogActions.EmployeeUsernameChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(userNameWas, userNameIs));

        /// <summary>
        /// The shift ids go into DataIDWas and DataIDIs and the shift names into Data, the same
        /// layout the bulk shift reassignment writes.
        /// </summary>
        public static WcfEventLog ShiftChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, int? shiftIdWas, int? shiftIdIs, string shiftNameWas, string shiftNameIs)
        {
            // Data holds the shift names. For example, names "Day" and "Night" become one combined
            // change string.
            var log = Create(LogActions.EmployeeShiftChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(shiftNameWas, shiftNameIs));
            // The factory has no data type parameter, so it is set here to mark the ids as shift
            // ids.
            log.DataType = EventLogDataTypes.ShiftID;
            // The ids are nullable, so a null here records that the employee had no shift before.
            log.DataIDWas = shiftIdWas;
            // Likewise, a null new id records that the employee was left without a shift.
            log.DataIDIs = shiftIdIs;
            return log;
        }
    }
}
