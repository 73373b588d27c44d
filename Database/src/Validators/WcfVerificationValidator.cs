/*
 * Checks a verification record before it is saved and returns every problem found, not just the
 * first. The item's string properties are cleaned up first, and then Name and Description are
 * checked for blankness and length. The name is also looked up through dbConnection to catch
 * another stored verification with the same name. CustomText is checked by its own Validate call.
 */
using Common;
using Database.Getters;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace Database.Validators
{
    public static class WcfVerificationValidator
    {
        public const int VERIFICATION_NAME_MAX_LENGTH = 255;
        public const int VERIFICATION_DESCRIPTION_MAX_LENGTH = 255;

        /// <summary>
        /// Name and Description must not be blank after cleanup, with a limit of 255 characters
        /// each. Names must be unique among other verifications.
        /// </summary>
        public static List<ValidationError> Validate(this WcfVerification item, DbConnection dbConnection, bool isServiceDb)
        {
            var errors = new List<ValidationError>();

            // Cleanup runs before any check, so the blank and length tests see the cleaned
            // strings.
            item.CleanUpStringProperties();

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CannotBeNull, FieldTypes.Verification_Name, item.Name));
            }
            else
            {
                if (item.Name.Length > VERIFICATION_NAME_MAX_LENGTH)
                {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.TooLong, FieldTypes.Verification_Name, item.Name, $"{LocalizedText.GUIStrings.Max} = {VERIFICATION_NAME_MAX_LENGTH}"));
                }
                // The name lookup runs even when the name is too long, so both errors can appear
                // together.
                var existing = new WcfVerificationGetter(dbConnection).GetByName(item.Name);
                // A stored match with the same Id is this record being updated, so it is not a
                // clash.
                if (existing != null && existing.Id != item.Id)
                {
                    errors.Add(new ValidationError(item.Id, FieldTypes.Verification_Name, existing.Id, item.Name));
                }
            }

            if (string.IsNullOrWhiteSpace(item.Description))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CannotBeNull, FieldTypes.Verification_Description, item.Description));
            }
            else
            {
                if (item.Description.Length > VERIFICATION_DESCRIPTION_MAX_LENGTH)
                {
                    errors.Add(new ValidationError(item.Id, ValidationErrorTypes.TooLong, FieldTypes.Verification_Description, item.Description, $"{LocalizedText.GUIStrings.Max} = {VERIFICATION_DESCRIPTION_MAX_LENGTH}"));
                }
            }

            // A null CustomText is reported under FieldTypes.None, with the property name as extra
            // info, because there is no text to pass on for validation.
            if (item.CustomText == null)
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.CannotBeNull, FieldTypes.None, string.Empty, nameof(WcfVerification.CustomText)));
            }
            else
            {
                // Its errors are added to this list under Verification_CustomText, with the same
                // 255-character limit.
                errors.AddRange(item.CustomText.Validate(FieldTypes.Verification_CustomText, item.Id, 255));
            }

            return errors;
        }
    }
}
