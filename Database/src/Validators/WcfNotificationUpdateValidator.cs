/*
 * Checks a notification update: it needs exactly one destination, an employee or a group, and at
 * least one email or text trigger. Its errors carry id -1.
 */
using System.Data.Common;
using System.Collections.Generic;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using WcfNotificationUpdate = ToolControlSystem.Wcf.WcfNotificationUpdate;


namespace Database.Validators
{
    public static class WcfNotificationUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfNotificationUpdate item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();

            // Both unset and both set are each reported, so exactly one must be given.
            if (item.DestEmployeeId == null && item.DestGroupId == null)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Null, FieldTypes.NotificationDestination, string.Empty, null));
            if (item.DestEmployeeId != null && item.DestGroupId != null)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.NotificationDestination, string.Empty, null));
            // Null event arrays count as empty, so when both arrays are null or empty and all four
            // flags are false, one Status error is added.
            if (!item.EmailAllStatuses && (item.EmailEvents?.Length ?? 0) == 0
            && !item.EmailAlerts && !item.TextAllStatuses
            && (item.TextEvents?.Length ?? 0) == 0 && !item.TextAlerts)
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Null, FieldTypes.Default, string.Empty, GUIStrings.Status));
            return errors;
        }
    }
}
