/*
 * Checks a unit's custom text. It reports a missing text, whatever the text's own Validate call
 * returns with a 255 limit, and any attempt to change the text of a unit already stored.
 */
using System.Data.Common;
using System.Collections.Generic;
using Common;
using Database.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfUnitValidator
    {
        public static List<ValidationError> Validate(this WcfUnit item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            if (item.CustomText == null)
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CannotBeNull, FieldTypes.None, string.Empty, nameof(WcfUnit.CustomText)));
            }
            else
            {
                errors.AddRange(item.CustomText.Validate(FieldTypes.Verification_Name, item.Id, 255));
            }

            var itemDb = new WcfUnitGetter(dbConnection).GetByPrimaryKey(item.Id);
            // A changed text on a stored unit is reported as UpdateIgnored. New units have no
            // stored row and skip this check.
            if (itemDb != null && item.CustomText != null && !item.CustomText.TextEqual(itemDb.CustomText))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.UpdateIgnored, FieldTypes.Verification_Name, string.Empty));
            }

            return errors;
        }
    }
}
