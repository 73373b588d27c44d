/*
 * Checks a verification update by requiring its Verification and passing that object to its own
 * Validate call with the same connection and database flag.
 */
using System.Data.Common;
using System.Collections.Generic;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfVerificationUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfVerificationUpdate update, DbConnection dbConnection, bool isServiceDb)
        {
            update.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            if (update.Verification == null)
            {
                // A null Verification yields this one error, and nothing else is checked.
                errors.Add(new ValidationError(-1, ValidationErrorTypes.CannotBeNull, FieldTypes.None, string.Empty, nameof(WcfVerificationUpdate.Verification)));
            }
            else
            {
                errors.AddRange(update.Verification.Validate(dbConnection, isServiceDb));
            }

            return errors;
        }
    }
}
