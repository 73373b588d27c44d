/*
 * Builds audit-log entries for changes to profiles and returns each as a new WcfEventLog; nothing
 * here stores or sends them, and no state is shared between calls. Every method fills the same
 * frame. DataType is Profiles, ParentSourceID is EventLog.ROOT_LOCATION_ID, and DataIDIs is the
 * affected profile's id. EventTime falls back to DateTime.UtcNow when the caller passes null. The
 * methods differ in the action code, in how the acting employee is stored, and in whether Data is
 * the plain profile name or a string from one of EventLog's formatting helpers.
 */
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Enums;

namespace ToolControlSystem.EventLog.DbChange
{
    public static class ProfileLogBuilder
    {
        #region Added

        /// <summary>
        /// An employeeId of -1 is stored as a null EmployeeId. For example, Added(null, -1, 7,
        /// "Ops") yields an entry with no employee, the current UTC time, DataIDIs 7 and Data
        /// "Ops". Any other id is kept as given.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int profileId, string profileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileAdded,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId == -1 ? (int?)null : employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = profileName
            };
        }

        #endregion Added

        #region Deleted

        /// <summary>
        /// Unlike Added, this passes employeeId into EmployeeId unchanged, so a -1 from the caller
        /// is recorded as -1 rather than null.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int profileId, string profileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileDeleted,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = profileName
            };
        }

        #endregion Deleted

        #region Migrated

        /// <summary>
        /// The old profile id goes into DataIDWas and the new one into DataIDIs. Data pairs the old
        /// and new names through FormatDataFieldForChange, and employeeId is passed through
        /// unchanged, -1 included.
        /// </summary>
        public static WcfEventLog Migrated(DateTime? eventTime, int employeeId, int profileId, int newProfileId, string profileName, string newProfileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileMigrated,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDWas = profileId,
                DataIDIs = newProfileId,
                Data = EventLog.FormatDataFieldForChange(profileName, newProfileName)
            };
        }

        #endregion Migrated

        #region NameChanged

        /// <summary>
        /// Only the current id is recorded, in DataIDIs. The rename itself is carried in Data as
        /// the before and after names, and employeeId is kept as given.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int profileId, string profileNameWas, string profileNameIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileNameChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = EventLog.FormatDataFieldForChange(profileNameWas, profileNameIs)
            };
        }

        #endregion NameChanged

        #region PermissionEnabled

        /// <summary>
        /// Data uses the permission's enum member name as the label and the profile name as the
        /// value. Enum.GetName returns null for a value that is not a single defined member of
        /// Permissions, so combined or out-of-range values reach the formatter with a null label.
        /// The -1-to-null employee rule is the same as in Added.
        /// </summary>
        public static WcfEventLog PermissionEnabled(DateTime? eventTime, int employeeId, int profileId, string profileName, Permissions task)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfilePermissionEnabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId == -1 ? (int?)null : employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = EventLog.FormatDataFieldForNameWithLabel(Enum.GetName(typeof(Permissions), task), profileName)
            };
        }

        #endregion PermissionEnabled

        #region PermissionDisabled

        /// <summary>
        /// This matches PermissionEnabled except for the action code, so any change to how Data or
        /// EmployeeId is built should be made in both.
        /// </summary>
        public static WcfEventLog PermissionDisabled(DateTime? eventTime, int employeeId, int profileId, string profileName, Permissions task)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfilePermissionDisabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId == -1 ? (int?)null : employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = EventLog.FormatDataFieldForNameWithLabel(Enum.GetName(typeof(Permissions), task), profileName)
            };
        }

        #endregion PermissionDisabled

        #region ProfileGrantingEnabled

        /// <summary>
        /// The target profile's id is stored in DataIDWas and the granting profile's id in
        /// DataIDIs. Data pairs the granting name first with the target name second. Readers of
        /// these entries must treat DataIDWas as the target, not as a previous value.
        /// </summary>
        public static WcfEventLog ProfileGrantingEnabled(DateTime? eventTime, int employeeId, int profileId, int targetProfileId, string profileName, string targetProfileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileGrantingEnabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId == -1 ? (int?)null : employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                DataIDWas = targetProfileId,
                Data = EventLog.FormatDataFieldForChange(profileName, targetProfileName)
            };
        }

        #endregion ProfileGrantingEnabled

        #region ProfileGrantingDisabled

        /// <summary>
        /// This has the same layout as ProfileGrantingEnabled, including the target id in
        /// DataIDWas; only the action code differs.
        /// </summary>
        public static WcfEventLog ProfileGrantingDisabled(DateTime? eventTime, int employeeId, int profileId, int targetProfileId, string profileName, string targetProfileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileGrantingDisabled,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId == -1 ? (int?)null : employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                DataIDWas = targetProfileId,
                Data = EventLog.FormatDataFieldForChange(profileName, targetProfileName)
            };
        }

        #endregion ProfileGrantingDisabled

        #region ProtectedBitCorrection

        /// <summary>
        /// There is no employee argument and EmployeeId is always null, so the entry never names an
        /// actor. Data is the plain profile name.
        /// </summary>
        public static WcfEventLog ProtectedBitCorrection(DateTime? eventTime, int profileId, string profileName)
        {
            return new WcfEventLog
            {
                Action = LogActions.ProfileProtectedBitCorrection,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = null,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Profiles,
                DataIDIs = profileId,
                Data = profileName
            };
        }

        #endregion ProtectedBitCorrection
    }
}
