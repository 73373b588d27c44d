/*
 * Validates a category update. It requires the update and its category, cleans the category's
 * strings, and then either checks the Id for a delete or checks the name for a save. A null update
 * or category yields one error with id -1. A delete returns before any name rule is applied.
 */
using System.Collections.Generic;
using ToolControlSystem;
using Common;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    public static class WcfCategoryUpdateValidator
    {
        public const int CATEGORY_NAME_MAX_LENGTH = 255;
        
        public static List<ValidationError> Validate(this WcfCategoryUpdate update)
        {
            var errors = new List<ValidationError>();

            // The null-conditional catches both a null update and a null Category, so neither case
            // throws.
            if (update?.Category == null)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.MissingRequiredField, FieldTypes.ID, "null", "No category object to update"));
            }
            else
            {
                // Cleaning happens before the delete and name checks, so whitespace trimming
                // affects the emptiness and length tests.
                update.Category.CleanUpStringProperties();

                // if deleting get out early
                if (update.Delete)
                {
                    // Deleting needs a stored positive Id, so zero or less is rejected and the
                    // name is not looked at.
                    if (update.Category.Id <= 0)
                    {
                        errors.Add(new ValidationError(update.Category.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.ID, update.Category.Id.ToString(), "Invalid Id for deletion"));
                    }
                    return errors;
                }

                if (string.IsNullOrWhiteSpace(update.Category.Name))
                {
                    errors.Add(new ValidationError(update.Category.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.Name, string.Empty));
                }

                // This runs even when the name was reported missing, so a null Name is skipped
                // here.
                if (update.Category.Name?.Length > CATEGORY_NAME_MAX_LENGTH)
                {
                    errors.Add(new ValidationError(update.Category.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Name, update.Category.Name));
                }
            }

            return errors;
        }
    }
}
