/*
 * Every verification entry passes through the private Create, which fixes the Verifications data
 * type, the verification id and the root location as parent. The public methods therefore differ
 * only in the action and the Data text. Text changes use the shared EventLog formats. The on/off
 * settings choose between an enabled and a disabled action instead of writing the value.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for verification changes. Every entry is filed under the root location
    /// with the verification id in DataIDIs; the verification name labels the entry.
    /// </summary>
    public static class VerificationLogBuilder
    {
        /// <summary>
        /// A null eventTime is replaced with the current UTC time. Only the parent source is set,
        /// to the root location id 1; no source, destination, device or tool is recorded.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int verificationId, string data)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Verifications,
                DataIDIs = verificationId,
                Data = data
            };
        }

        /// <summary>
        /// Data holds just the verification name, as it does for Deleted and for the sound and
        /// image updates.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int verificationId, string name)
            => Create(LogActions.VerificationAdded, eventTime, employeeId, verificationId, name);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int verificationId, string name)
            => Create(LogActions.VerificationDeleted, eventTime, employeeId, verificationId, name);

        /// <summary>
        /// Data is the unlabelled change text: renaming from null to "Torque" gives "&lt;Empty&gt;
        /// -&gt; Torque".
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int verificationId, string name, string nameWas, string nameIs)
            => Create(LogActions.VerificationNameChanged, eventTime, employeeId, verificationId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// Unlike the name change, the verification name labels the text, as in "Torque: old -&gt;
        /// new".
        /// </summary>
        public static WcfEventLog DescriptionChanged(DateTime? eventTime, int employeeId, int verificationId, string name, string descriptionWas, string descriptionIs)
            => Create(LogActions.VerificationDescriptionChanged, eventTime, employeeId, verificationId, EventLog.FormatDataFieldForChangeWithLabel(name, descriptionWas, descriptionIs));

        /// <summary>
        /// No sound file detail is written; only the action and the name mark the update.
        /// </summary>
        public static WcfEventLog SoundUpdatedChanged(DateTime? eventTime, int employeeId, int verificationId, string name)
            => Create(LogActions.VerificationSoundUpdated, eventTime, employeeId, verificationId, name);

        public static WcfEventLog ImageUpdatedChanged(DateTime? eventTime, int employeeId, int verificationId, string name)
            => Create(LogActions.VerificationImageUpdated, eventTime, employeeId, verificationId, name);

        /// <summary>
        /// Only the new text is given; the language labels it.
        /// </summary>
        public static WcfEventLog CustomTextChanged(DateTime? eventTime, int employeeId, int verificationId, string name, string language, string textIs)
            => Create(LogActions.VerificationCustomTextChanged, eventTime, employeeId, verificationId, EventLog.FormatDataFieldForNameWithLabel(language, textIs));

        /// <summary>
        /// The new state is encoded in the action; Data holds the verification name.
        /// </summary>
        public static WcfEventLog DualUserVerifyChanged(DateTime? eventTime, int employeeId, int verificationId, bool newValue, string name)
            => Create(newValue ? LogActions.VerificationDualUserVerifyEnabled : LogActions.VerificationDualUserVerifyDisabled, eventTime, employeeId, verificationId, name);

        /// <summary>
        /// A true newValue logs ImageCaptureEnabled and false logs ImageCaptureDisabled; Data is
        /// the name.
        /// </summary>
        public static WcfEventLog ImageCaptureChanged(DateTime? eventTime, int employeeId, int verificationId, bool newValue, string name)
            => Create(newValue ? LogActions.VerificationImageCaptureEnabled : LogActions.VerificationImageCaptureDisabled, eventTime, employeeId, verificationId, name);
    }
}
