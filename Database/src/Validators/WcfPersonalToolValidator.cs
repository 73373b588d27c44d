/*
 * Validates a personal tool: a part number is required, and a blank description is filled in from
 * the part number. Part number, description and notes are each limited to 255 characters.
 */
using Common;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using DbConnection = System.Data.Common.DbConnection;

namespace Database.Validators
{
    public static class WcfPersonalToolValidator
    {
        public const int PERSONALTOOL_PARTNUMBER_MAX_LENGTH = 255;
        public const int PERSONALTOOL_DESCRIPTION_MAX_LENGTH = 255;
        public const int PERSONALTOOL_NOTES_MAX_LENGTH = 255;
        public static List<ValidationError> Validate(this WcfPersonalTool item, DbConnection dbConnection = null, bool isServiceDb = true)
        {
            item.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();
            // Filling in the description changes the item the caller passed in, and the copied
            // value is then length checked. So a 300-character part number with a blank
            // description yields two StringTooLong errors.
            if (string.IsNullOrWhiteSpace(item.PartNumber)) {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Null, FieldTypes.MasterToolPartNumber, string.Empty, null));
            }
            else if (string.IsNullOrWhiteSpace(item.Description)) {
                item.Description = item.PartNumber;
            }
            // A null part number gives a null length, which fails the comparison, so it reports
            // only the Null error above.
            if (item.PartNumber?.Length > PERSONALTOOL_PARTNUMBER_MAX_LENGTH) {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.MasterToolPartNumber, item.PartNumber,
                    $"{GUIStrings.Max} = {PERSONALTOOL_PARTNUMBER_MAX_LENGTH}"));
            }
            if (item.Description?.Length > PERSONALTOOL_DESCRIPTION_MAX_LENGTH) {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Description, item.Description,
                    $"{GUIStrings.Max} = {PERSONALTOOL_DESCRIPTION_MAX_LENGTH}"));
            }
            // Notes may be null or empty; only their length is checked.
            if (item.Notes?.Length > PERSONALTOOL_NOTES_MAX_LENGTH) {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Default, item.Notes,
                    $"{GUIStrings.Notes}: {GUIStrings.Max} = {PERSONALTOOL_NOTES_MAX_LENGTH}"));
            }
            return errors;
        }
    }
}
