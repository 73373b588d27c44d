/*
 * Validates an API token for an employee. Deleted tokens pass untouched. A token for an employee
 * with no existing token is refused once the licensed API user count is reached. After that, the
 * validity window and the three timestamps are checked. The caller supplies the existing tokens
 * and the license that drive the limit check.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfEmployeeTokenValidator
    {
        public static List<ValidationError> Validate(this WcfEmployeeToken empToken, List<WcfEmployeeToken> existingTokens, LicenseInfo license)
        {
            List<ValidationError> errorList = new List<ValidationError>();
            if (empToken.IsDeleted)
            {
                return errorList;
            }

            // An employee who already holds a token is always allowed. A new one is allowed only
            // when a license exists and its NumberOfApiUsers exceeds the current token count: 5
            // licensed with 5 existing tokens refuses the sixth, and a null license refuses every
            // new employee.
            if (!existingTokens.Any(t => t.EmployeeId == empToken.EmployeeId) &&
                !(license != null && license.NumberOfApiUsers > existingTokens.Count))
            {
                errorList.Add(new ValidationError(empToken.EmployeeId, ValidationErrorTypes.TooManyApiUsers, FieldTypes.Undefined, empToken.EmployeeId.ToString()));
                return errorList;
            }

            // An Expires earlier than NotBefore gives an empty window; equal values are not
            // flagged.
            if (empToken.Expires < empToken.NotBefore)
            {
                errorList.Add(new ValidationError(
                    empToken.EmployeeId,
                    ValidationErrorTypes.DataTypeWrong,
                    FieldTypes.Expires,
                    empToken.Expires.ToString(),
                    GUIStrings.ValidTo + " < " + GUIStrings.ValidFrom));
            }

            // All three timestamps are checked even after a window error, so several errors can
            // come back together.
            errorList.AddRange(ValidationHelper.CheckForNegative(empToken.IssuedAt, empToken.EmployeeId, FieldTypes.IssuedAt, GUIStrings.IssuedAt));
            errorList.AddRange(ValidationHelper.CheckForNegative(empToken.NotBefore, empToken.EmployeeId, FieldTypes.NotBefore, GUIStrings.ValidFrom));
            errorList.AddRange(ValidationHelper.CheckForNegative(empToken.Expires, empToken.EmployeeId, FieldTypes.Expires, GUIStrings.ValidTo));
            return errorList;
        }
    }
}
