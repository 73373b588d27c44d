/*
 * Validates a report before it is saved. Name and description must be present and at most 255
 * characters after trimming, the report type must be a defined value, and data is required unless
 * deleting. The name must not clash with another report, and on a non-service database it also may
 * not equal the display text of any report type.
 */
using Database.Getters;
using Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using WcfReport = ToolControlSystem.Wcf.WcfReport;
using ReportTypes = ToolControlSystem.Enums.ReportTypes;

namespace Database.Validators
{
    public static class WcfReportUpdateValidator
    {
        public const int REPORT_NAME_MAX_LENGTH = 255;
        public const int REPORT_DESCRIPTION_MAX_LENGTH = 255;
        public static List<ValidationError> Validate(this WcfReport update, DbConnection dbConnection, bool isServiceDb)
        {
            update.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();
            if (update == null) {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Null, FieldTypes.Default, string.Empty, "WcfReport"));
                return errors;
            }
            // Trim runs before the empty checks, so a name of spaces only counts as empty. A null
            // Name or Description stays null and is reported by the empty checks.
            update.Name = update.Name?.Trim();
            update.Description = update.Description?.Trim();
            if (string.IsNullOrEmpty(update.Name)) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Null, FieldTypes.Name, update.Name, null));
            }
            // The null-conditional chain makes a null name skip this check, leaving only the Null
            // error above.
            if (update?.Name?.Length > REPORT_NAME_MAX_LENGTH) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Name, update.Name,
                    $"{GUIStrings.Max} = {REPORT_NAME_MAX_LENGTH}"));
            }
            if (string.IsNullOrEmpty(update.Description)) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Null, FieldTypes.Description, update.Description, null));
            }
            if (update?.Description?.Length > REPORT_DESCRIPTION_MAX_LENGTH) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Description, update.Description,
                    $"{GUIStrings.Max} = {REPORT_DESCRIPTION_MAX_LENGTH}"));
            }
            // IsDefined rejects a numeric value cast into ReportTypes that matches no member.
            if (!Enum.IsDefined(typeof(ReportTypes), update.ReportType)) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Invalid, FieldTypes.Default, update.ReportType.ToString(), nameof(update.ReportType)));
            }
            // Empty data is allowed only on a delete.
            if (string.IsNullOrEmpty(update.Data) && !update.Delete) {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.Null, FieldTypes.Default, string.Empty, nameof(update.Data)));
            }
            var getter = new WcfReportGetter(dbConnection);
            WcfReport existing = getter.GetByNameForOwnerId(update.Name, update.Owner);
            // A report with no owner clashes with any same-named report that has another id, so
            // updates to itself pass.
            if (update.Owner == null && existing != null && existing.Id != update.Id) {
                errors.Add(new ValidationError(update.Id, FieldTypes.Name, existing.Id, update.Name, null));
            }
            // For an owned report, a clash counts only on creation, when Id is -1 and the found
            // report has the same owner. An owned report that already has an id never gets this
            // error.
            if (update.Owner != null && existing != null && update.Id == -1 && existing.Owner == update.Owner) {
                errors.Add(new ValidationError(update.Id, FieldTypes.Name, existing.Id, update.Name, null));
            }
            // Each report type value is turned into text by its type converter in the current UI
            // culture and compared ignoring case. A match adds a name error with -1 as the
            // clashing id.
            if (!isServiceDb) {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(ReportTypes));
                foreach (object value in Enum.GetValues(typeof(ReportTypes))) {
                    if (converter.ConvertToString(null, CultureInfo.CurrentUICulture, value).Equals(update.Name, StringComparison.OrdinalIgnoreCase)) {
                        errors.Add(new ValidationError(update.Id, FieldTypes.Name, -1, update.Name, null));
                    }
                }
            }
            return errors;
        }
    }
}
