/*
 * Checks a group update by requiring its Group to be present and, when it is, returning the
 * group's own validation errors. A missing group yields one Missing error with id -1 and the
 * property name as extra text.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;

namespace Database.Validators
{
    public static class WcfGroupUpdateValidator
    {
        public static List<ToolControlSystem.ValidationError> Validate(this ToolControlSystem.Wcf.WcfGroupUpdate groupUpdate, DbConnection dbConnection, bool isServiceDb)
        {
            // Cleaned before the null check, so the group is inspected after this clean-up.
            groupUpdate.CleanUpStringProperties();

            List<ToolControlSystem.ValidationError> errors = new List<ToolControlSystem.ValidationError>();

            if (groupUpdate.Group == null)
            {
                errors.Add(new ToolControlSystem.ValidationError(-1, ToolControlSystem.Enums.ValidationErrorTypes.Missing, ToolControlSystem.Enums.FieldTypes.Id ,string.Empty, nameof(ToolControlSystem.Wcf.WcfGroupUpdate.Group)));
            }
            else
            {
                errors.AddRange(groupUpdate.Group.Validate(dbConnection, isServiceDb));
            }

            return errors;
        }
    }
}
