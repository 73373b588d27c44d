/*
 * Checks a WcfStatusType and returns all its errors in one list. It checks the background colour,
 * whether the Id maps to a defined ToolStatuses value, the localized name and abbreviation texts,
 * and whether the managed out-of-box behaviour is allowed. Each check runs on its own, so one item
 * can produce several errors.
 */
using Common;
using Database.Update;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfStatusTypeValidator
    {
        public static List<ValidationError> Validate(this WcfStatusType item, DbConnection dbConnection, bool isServiceDb)
        {
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();

            var updater = new StatusTypeDb(dbConnection, isServiceDb);

            // Background
            if (item.Background == null)
            {
                // A missing colour is reported as Empty, with an empty string as the value rather
                // than null.
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Empty, FieldTypes.BackgroundColor, string.Empty, null));
            }
            else if (!BackgroundIsValid(item.Background))
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.BackgroundColor, item.Background, null));
            }

            // Id
            if (!Enum.IsDefined(typeof(ToolStatuses), (ToolStatuses)item.Id))
            {
                // Reached when the Id, cast to ToolStatuses, is not a declared member of that
                // enum.
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.Id, item.Id.ToString(), "ID not defined"));
            }

            // NameText
            if (item.NameText == null)
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Empty, FieldTypes.Name, string.Empty, null));
            }
            else
            {
                // Text checks are delegated with a limit of 255, the field type and this Id, so
                // errors from the text validator point at this status type.
                errors.AddRange(WcfCustomTextValidator.Validate(item.NameText, FieldTypes.Name, item.Id, 255));
            }

            // AbbrevText
            if (item.AbbrevText == null)
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.Empty, FieldTypes.StatusAbbrev, string.Empty, null));
            }
            else
            {
                errors.AddRange(WcfCustomTextValidator.Validate(item.AbbrevText, FieldTypes.StatusAbbrev, item.Id, 255));
            }

            // ManagedOoB is rejected only when the item itself reports that it cannot take that
            // behaviour; other behaviours skip this check.
            if (item.Behavior == StatusTypeBehaviors.ManagedOoB && !item.AllowsManagedOutOfBoxBehavior())
            {
                errors.Add(new ValidationError(item.Id, ValidationErrorTypes.InvalidFormat, FieldTypes.Id, string.Empty, GUIStrings.StatusTypeProtected_ManagedOutOfBoxError));
            }
            return errors;
        }

        private static bool BackgroundIsValid(string background)
        {
            //  Regex to see if the color is formatted correctly as a hex sequence - see https://msdn.microsoft.com/en-us/library/6bs1bwds(v=vs.110).aspx
            var regex = new Regex("^#([0-9A-Fa-f]{6})");
            // Passes a string that begins with # and six hex digits in either case, such as
            // #1A2b3C, while #FFF fails.
            return regex.IsMatch(background);
        }
    }
}
