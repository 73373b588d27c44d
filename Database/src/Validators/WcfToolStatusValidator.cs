/*
 * Checks a tool status update and returns its errors. Only the user notes are checked, and a
 * missing Data or null notes gives an empty list.
 */
using System.Collections.Generic;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace Database.Validators
{
    public static class WcfToolStatusValidator
    {
        public const int USER_NOTES_MAX_LENGTH = 256;

        public static List<ValidationError> Validate(this WcfToolStatus update)
        {
            var errors = new List<ValidationError>();

            if (update.Data != null)
            {
                if (update.Data.UserNotes != null)
                {
                    // Notes of exactly 256 characters pass, while 257 give one TooLong error
                    // carrying the notes and the limit in its message.
                    if (update.Data.UserNotes.Length > USER_NOTES_MAX_LENGTH)
                    {
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.TooLong, FieldTypes.None, update.Data?.UserNotes, $"User Notes: {LocalizedText.GUIStrings.Max} = {USER_NOTES_MAX_LENGTH}"));
                    }
                }
            }
            return errors;
        }
    }
}
