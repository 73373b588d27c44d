/*
 * Checks a work order white list. The list must exist and hold at most 10000 entries. Each entry
 * is cleaned in place and must be non-empty and at most 50 characters. Any value appearing more
 * than once, ignoring case, is reported once.
 */
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Linq;
using Common;
using System.Collections.Generic;

namespace Database.Validators
{
    public static class WcfWhiteListUpdateValidator
    {
        public static List<ValidationError> Validate(this WcfWorkOrderWhiteListUpdate item)
        {
            var errors = new List<ValidationError>();

            if (item.WhiteList == null)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.ParentNotFound, FieldTypes.None, nameof(WcfWorkOrderWhiteListUpdate.WhiteList)));
                return errors;
            }

            // An oversized list returns at once, so its entries are neither cleaned nor checked.
            if (item.WhiteList.Length > 10000)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.TooMany, FieldTypes.None, $"Num entries ({item.WhiteList.Length}) exceeds max value of {10000}"));
                return errors;
            }

            for (int i = 0; i < item.WhiteList.Length; i++)
            {
                // The cleaned string is written back into the caller's array, so the list changes
                // even when errors are found.
                item.WhiteList[i] = item.WhiteList[i]?.CleanUpString();

                if (string.IsNullOrEmpty(item.WhiteList[i]))
                {
                    // Entry errors carry the entry's index in place of an ID.
                    errors.Add(new ValidationError(i, ValidationErrorTypes.CannotBeNull, FieldTypes.Verification_Name, string.Empty));
                }
                else if (item.WhiteList[i].Length > 50)
                {
                    errors.Add(new ValidationError(i, ValidationErrorTypes.TooLong, FieldTypes.Verification_Name, item.WhiteList[i]));
                }
            }

            // Grouping ignores case under the invariant culture, so "WO1" and "wo1" count as one
            // value, and the error reports the spelling met first.
            var workorderCount = item.WhiteList.GroupBy(wo => wo, System.StringComparer.InvariantCultureIgnoreCase);
            foreach (var workorder in workorderCount)
            {
                if (workorder.Count() > 1)
                {
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.AlreadyExists, FieldTypes.Verification_Name, workorder.Key));
                }
            }
            return errors;
        }
    }
}
