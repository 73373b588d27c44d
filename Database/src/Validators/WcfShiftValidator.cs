/*
 * Checks a WcfShift and returns its errors as a list, which is empty when the shift is acceptable.
 * A blank name gives one Empty error, while a non-blank name is checked for length and for another
 * shift already using it.
 */
using Common;
using Database.Getters;
using Database.Update;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfShiftValidator
    {
        public const int SHIFT_NAME_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfShift item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            var updater = new ShiftsDb(dbConnection, isServiceDb);

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Empty, FieldTypes.Name, item.Name, null));
            }
            else
            {// check length and dupe name
                // An over-long name is still checked for duplicates, so one name can produce two
                // errors.
                if (item.Name.Length > SHIFT_NAME_MAX_LENGTH)
                {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.MaximumLengthExceeded, FieldTypes.Name, item.Name, $"{GUIStrings.Max} = {SHIFT_NAME_MAX_LENGTH}"));
                }

                WcfShift existingTempl = new WcfShiftGetter(dbConnection, null, null).GetByName(item.Name);
                // A match with the same Id is this shift being saved again, so only a different Id
                // counts as a duplicate; that other record's Id goes into the error.
                if (existingTempl != null && existingTempl.Id != item.Id)
                {
                    errors.Add(new ValidationError(item.Id, FieldTypes.Name, existingTempl.Id, item.Name, null));
                }
            }
            return errors;
        }
    }
}
