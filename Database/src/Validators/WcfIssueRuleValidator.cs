/*
 * Validates an issue rule without any database access. A rule marked for deletion is only checked
 * for a positive CategoryId and is returned at once. Otherwise the name must be present and at
 * most 255 characters, and any non-blank serialized rule must yield a Rule object. Errors carry
 * CategoryId in the place where other validators carry the record id.
 */
using Common;
using ToolControlSystem.Enums;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfIssueRuleValidator
    {
        public const int ISSUERULE_NAME_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfIssueRule update)
        {
            update.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();

            // Deletion skips the name and rule checks entirely, so a deleted rule may have a blank
            // name.
            if (update.Delete)
            {
                // Invalid CategoryId deletion
                if (update.CategoryId <= 0)
                {
                    errors.Add(new ValidationError(
                        update.CategoryId, ValidationErrorTypes.Invalid, FieldTypes.CustomField,
                        update.CategoryId.ToString(), "Invalid CategoryId for deletion"));
                }
                return errors;
            }

            if (string.IsNullOrWhiteSpace(update.Name))
            {
                errors.Add(new ValidationError(
                    update.CategoryId, ValidationErrorTypes.Missing, FieldTypes.Name,
                    string.Empty));
            }

            // Text too long failure
            if (update.Name?.Length > ISSUERULE_NAME_MAX_LENGTH)
            {
                errors.Add(new ValidationError(
                    update.CategoryId, ValidationErrorTypes.TooLong, FieldTypes.Name,
                    update.Name));
            }

            // Reading Rule may throw. A null result and any exception both produce the same
            // Invalid error, tagged with FieldTypes.Id and naming RuleSerialized.
            if (!string.IsNullOrWhiteSpace(update.RuleSerialized))
            {
                try
                {
                    if(update.Rule == null)
                    {
                        GenerateRuleDeserializationError();
                    }
                }
                catch
                {
                    GenerateRuleDeserializationError();
                }
            }

            return errors;

            // A local function, so both failure paths add the same error to the captured list.
            void GenerateRuleDeserializationError()
            {
                errors.Add(new ValidationError(
                        update.CategoryId, ValidationErrorTypes.Invalid, FieldTypes.Id,
                        string.Empty, $"{nameof(update.RuleSerialized)}: Invalid format"));
            }
        }
    }
}
