/*
 * Validates an automation before it is saved or deleted, cleaning its strings first and gathering
 * all errors into one list. A delete request is checked only for a usable positive Id and returns
 * early, so name and serialized content are ignored for deletes. Otherwise the name must be
 * present and at most 255 characters, the optional serialized condition must yield a conditional
 * object, and the required serialized action must yield an action object. A conditional or action
 * property that returns null or throws on read is reported as an invalid format error instead of
 * failing the call.
 */
using System.Collections.Generic;
using ToolControlSystem;
using Common;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    public static class WcfAutomationValidator
    {
        public const int AUTOMATION_NAME_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfAutomation update)
        {
            update.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            // if deleting get out early
            if (update.Delete)
            {
                // An Id of zero or less cannot name a stored automation, so such a delete is
                // rejected.
                if (update.Id <= 0)
                {
                    errors.Add(new ValidationError(update.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.ID, update.Id.ToString(), "Invalid ID for deletion"));
                }
                return errors;
            }

            if (string.IsNullOrWhiteSpace(update.Name))
            {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.Name, string.Empty));
            }

            // This runs even when the name was reported missing, so a null Name is skipped here
            // rather than checked for length.
            if (update.Name != null && update.Name.Length > AUTOMATION_NAME_MAX_LENGTH)
            {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Name, update.Name));
            }

            // The condition is optional, so an empty or whitespace ConditionalSerialized adds no
            // error and AutomationConditional is not read.
            if (!string.IsNullOrWhiteSpace(update.ConditionalSerialized))
            {
                try
                {
                    // The property is read only to see whether it can produce an object. Both a
                    // null result and any exception give the same error message.
                    var automationConditional = update.AutomationConditional;
                    if (automationConditional == null)
                    {
                        errors.Add(new ValidationError(update.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.None, string.Empty, "ConditionalSerialized: Invalid format"));
                    }
                }
                catch
                {
                    errors.Add(new ValidationError(update.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.None, string.Empty, "ConditionalSerialized: Invalid format"));
                }
            }


            // Unlike the condition, the action is required, so a blank value is reported as
            // missing before any attempt to read AutomationAction.
            if (string.IsNullOrWhiteSpace(update.ActionSerialized))
            {
                errors.Add(new ValidationError(update.Id, ValidationErrorTypes.MissingRequiredField, FieldTypes.None, string.Empty, nameof(update.ActionSerialized)));
            }
            else
            {
                try
                {
                    var automationAction = update.AutomationAction;
                    if (automationAction == null)
                    {
                        errors.Add(new ValidationError(update.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.None, string.Empty, "AutomationAction: Invalid format"));
                    }
                }
                catch
                {
                    errors.Add(new ValidationError(update.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.None, string.Empty, "AutomationAction: Invalid format"));
                }
            }

            return errors;
        }
    }
}
