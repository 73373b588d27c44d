/*
 * Validates a profile name: it must not be blank, may be at most 255 characters, and may not match
 * another active profile's name.
 */
using System.Collections.Generic;
using Common;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using WcfProfile = ToolControlSystem.Wcf.WcfProfile;
using DbConnection = System.Data.Common.DbConnection;

namespace Database.Validators
{
    public static class WcfProfileValidator
    {
        public const int PROFILE_NAME_MAX_LENGTH = 255;
        public static List<ValidationError> Validate(this WcfProfile item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();
            List<ValidationError> errors = new List<ValidationError>();
            ProfileDb profileDb = new ProfileDb(dbConnection, isServiceDb);
            // A profile with a replacement set returns with no errors, so none of the name checks
            // apply to it.
            if (item.ReplacementProfileId != null)
                return errors;
            if (string.IsNullOrWhiteSpace(item.Name)) {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Null, FieldTypes.Name, item.Name, null));
            }
            else {
                if (item.Name.Length > PROFILE_NAME_MAX_LENGTH) {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.StringTooLong, FieldTypes.Name, item.Name,
                        $"{GUIStrings.Max} = {PROFILE_NAME_MAX_LENGTH}"));
                }
                // -1 is treated as no active match, and a match on the profile's own id is not a
                // conflict, so saving a profile under its unchanged name passes. This lookup runs
                // even when the name is too long.
                int existingId = profileDb.GetActiveIdByName(item.Name);
                if (existingId != -1 && existingId != item.Id) {
                    errors.Add(new ValidationError(item.Id, FieldTypes.Name, existingId, item.Name, null));
                }
            }
            return errors;
        }
    }
}
