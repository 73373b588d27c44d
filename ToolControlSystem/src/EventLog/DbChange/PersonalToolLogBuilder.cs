/*
 * Turns changes to an employee's personal tools into WcfEventLog entries tagged as PersonalToolId
 * data. Each public method passes its action, the owner, the owner's home location, the tool id
 * and optional Data to the private Create. Added and Deleted put the part number in Data, the text
 * edits build an old/new pair, and OwnerChanged carries no Data. No root parent location is set;
 * the entry is tied to the owner instead.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for personal tools. The owner is the affected employee, filed under
    /// the owner's home location, and the personal tool id goes into DataIDIs.
    /// </summary>
    public static class PersonalToolLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes DateTime.UtcNow. ownerHomeLocationId goes to ParentAffEmpID,
        /// beside the affected employee, while ParentSourceID and LocationSourceID stay unassigned.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = ownerId,
                ParentAffEmpID = ownerHomeLocationId,
                DataType = EventLogDataTypes.PersonalToolId,
                DataIDIs = personalToolId,
                Data = data
            };
        }

        /// <summary>
        /// Added and Deleted store the raw part number as Data, with no old/new formatting.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string partNumber)
            => Create(LogActions.PersonalToolAdded, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId, partNumber);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string partNumber)
            => Create(LogActions.PersonalToolDeleted, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId, partNumber);

        /// <summary>
        /// The new owner is the affected employee.
        /// </summary>
        public static WcfEventLog OwnerChanged(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId)
            => Create(LogActions.PersonalToolOwnerChanged, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId);

        /// <summary>
        /// The changes below take the new value before the old one.
        /// </summary>
        public static WcfEventLog PartNumberChanged(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string partNumberIs, string partNumberWas)
            => Create(LogActions.PersonalToolPartNumberChanged, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId, EventLog.FormatDataFieldForChange(partNumberWas, partNumberIs));

        /// <summary>
        /// The arguments arrive new first, and the call swaps them so FormatDataFieldForChange
        /// receives old then new. For example, descriptionIs "Wrench" with descriptionWas "Spanner"
        /// is passed on as ("Spanner", "Wrench").
        /// </summary>
        public static WcfEventLog DescriptionChanged(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string descriptionIs, string descriptionWas)
            => Create(LogActions.PersonalToolDescriptionChanged, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId, EventLog.FormatDataFieldForChange(descriptionWas, descriptionIs));

        /// <summary>
        /// Notes follow the same new-first argument order; passing them old first would record the
        /// change backwards.
        /// </summary>
        public static WcfEventLog NotesChanged(DateTime? eventTime, int employeeId, int ownerId, int ownerHomeLocationId, int personalToolId, string notesIs, string notesWas)
            => Create(LogActions.PersonalToolNotesChanged, eventTime, employeeId, ownerId, ownerHomeLocationId, personalToolId, EventLog.FormatDataFieldForChange(notesWas, notesIs));
    }
}
