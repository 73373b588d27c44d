/*
 * Validates an employee record before it is written and returns every problem found as a list of
 * ValidationError rather than stopping at the first one. Validate first changes the item in place:
 * it cleans it up, refreshes the display name, clears a blank customer id or phone to null, trims
 * the temporary badge and strips phone punctuation. It then runs field checks, some of which query
 * the database through one shared EmployeeDb and a location getter. The user-name and badge checks
 * are also public on their own, so a caller can check one value without a full employee.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Mail;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    public static class WcfEmployeeValidator
    {
        /// <summary>
        /// Upper bounds used by the checks below; each is compared with &gt;, so a value exactly at
        /// the limit passes (a 50-character badge is accepted, 51 is TooLong).
        /// </summary>
        public const int EMPLOYEE_CUSTOMERID_MAX_LENGTH = 255;
        public const int EMPLOYEE_EMAIL_MAX_LENGTH = 55;
        public const int EMPLOYEE_CELLPHONE_MAX_LENGTH = 55;
        public const int EMPLOYEE_NAME_SEGMENT_MAX_LENGTH = 50;
        public const int MAX_BADGE_LENGTH = 50;
        public const int EMPLOYEE_USERNAME_MAX_LENGTH = 55;

        /// <summary>
        /// Callers must expect the item to change, because several fields are rewritten before or
        /// during checking, so the item saved afterwards is the normalized one. An empty list means
        /// the item passed.
        /// </summary>
        public static List<ToolControlSystem.ValidationError> Validate(this ToolControlSystem.Wcf.WcfEmployee item, DbConnection dbConnection, bool isServiceDb)
        {
            // Runs before every check, so all later tests see the values this clean-up leaves.
            item.CleanUpStringProperties();

            List<ToolControlSystem.ValidationError> result = new List<ToolControlSystem.ValidationError>();

            Database.Update.EmployeeDb db = new Update.EmployeeDb(dbConnection, isServiceDb);

            // Refreshed before the missing-name test, so that test judges the display name built
            // from the current fields.
            item.DisplayNameRefresh();

            if (string.IsNullOrWhiteSpace(item.DisplayName))
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.Name,
                    item.DisplayName));
            }

            if (item.CustomerId != null)
            {
                // A whitespace-only customer id is treated as absent and cleared, so it is neither
                // checked nor stored as blank.
                if (string.IsNullOrWhiteSpace(item.CustomerId))
                {
                    item.CustomerId = null;
                }
                else
                {
                    // Example: if the lookup returns 7 and item.Id is 7, the id already belongs to
                    // this employee and passes; if it returns 9, another employee holds it and a
                    // conflict naming 9 is added.
                    int existingId = db.GetIdForCustomerId(item.CustomerId);
                    if (existingId != -1 && existingId != item.Id) // -1: not found; Must be either not found or the same item
                    {
                        result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.FieldTypes.CustomerId, existingId, item.CustomerId));
                    }

                    // Runs even when a conflict was already added, so one customer id can yield
                    // both errors.
                    if (item.CustomerId.Length > EMPLOYEE_CUSTOMERID_MAX_LENGTH)
                    {
                        result.Add(new ToolControlSystem.ValidationError(item.Id,
                            ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                            ToolControlSystem.Enums.FieldTypes.CustomerId,
                            item.CustomerId));
                    }
                }
            }

            // The same error variable is reused for each helper call; the helpers set it to null
            // on success, and only a failed result is added.
            if (!ValidateUserName(item.UserName, item.Id, db, out ToolControlSystem.ValidationError error))
            {
                result.Add(error);
            }

            if (!ValidateBadge(item.Badge, item.Id, db, out error))
            {
                result.Add(error);
            }

            // A temporary badge object with a blank badge is reported as Missing. A non-blank one
            // is trimmed in place, rejected as a Conflict if it equals the main badge, and then
            // given the same length and uniqueness checks as the main badge.
            if (item.TemporaryBadge != null)
            {
                if (string.IsNullOrWhiteSpace(item.TemporaryBadge.Badge))
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                        ToolControlSystem.Enums.FieldTypes.TemporaryBadge,
                        item.TemporaryBadge.Badge));
                }
                else
                {
                    if (item.TemporaryBadge.Badge != null)
                    {
                        item.TemporaryBadge.Badge = item.TemporaryBadge.Badge.Trim();
                        // Example: Badge "A100" and temporary " A100 " trims to "A100" and
                        // conflicts; the comparison is exact, so "a100" would not match.
                        if (item.TemporaryBadge.Badge == item.Badge)
                        {
                            result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Conflict,
                                ToolControlSystem.Enums.FieldTypes.TemporaryBadge,
                                item.TemporaryBadge.Badge));
                        }
                    }

                    // Both errors may be recorded for one temporary badge: the conflict above and
                    // any failure from this call.
                    if (!ValidateBadge(item.TemporaryBadge.Badge, item.Id, db, out error))
                    {
                        result.Add(error);
                    }
                }
            }

            if (!string.IsNullOrEmpty(item.CellPhone))
            {
                // Strips spaces, hyphens and parentheses, so "(555) 123-4567" becomes
                // "5551234567". Other characters, such as a leading + or dots, are kept and then
                // fail the ten-digit pattern.
                item.CellPhone = item.CellPhone.Replace(" ", string.Empty).Replace("-", string.Empty)
                    .Replace("(", string.Empty).Replace(")", string.Empty);
                // A value made only of the stripped characters ends up empty and is cleared to
                // null; the carrier check further down then fires if a carrier is set.
                if (string.IsNullOrWhiteSpace(item.CellPhone))
                {
                    item.CellPhone = null;
                }
                else
                {
                    // Requires exactly ten characters 0 to 9 and nothing else, so an 11-digit
                    // number with a country code is Invalid.
                    if (!System.Text.RegularExpressions.Regex.Match(item.CellPhone, @"^([0-9]{10})$").Success)
                    {
                        result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Invalid,
                            ToolControlSystem.Enums.FieldTypes.CellPhone,
                            item.CellPhone));
                    }

                    // A phone number needs a carrier; null and 0 both count as no carrier.
                    if (item.Carrier == null || item.Carrier == 0)
                    {
                        result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                            ToolControlSystem.Enums.FieldTypes.Carrier,
                            item.Carrier.ToString()));
                    }

                    if (item.CellPhone?.Length > EMPLOYEE_CELLPHONE_MAX_LENGTH)
                    {
                        result.Add(new ToolControlSystem.ValidationError(item.Id,
                            ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                            ToolControlSystem.Enums.FieldTypes.CellPhone,
                            item.CellPhone));
                    }
                }
            }

            // Runs after the phone has been normalized, so a phone cleared to null above counts as
            // missing here.
            if (item.Carrier != null && item.Carrier != 0) // Carrier present but no phone number
            {
                if (string.IsNullOrEmpty(item.CellPhone))
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                        ToolControlSystem.Enums.FieldTypes.CellPhone,
                        item.CellPhone));
                }
            }

            // An empty email is allowed. Only a supplied one is checked for format and length, and
            // both errors can be added together.
            if (!string.IsNullOrEmpty(item.Email))
            {
                if (!IsValidEmail(item.Email))
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Invalid,
                    ToolControlSystem.Enums.FieldTypes.Email, item.Email));
                }

                if (item.Email.Length > EMPLOYEE_EMAIL_MAX_LENGTH)
                {
                    result.Add(new ToolControlSystem.ValidationError(item.Id,
                            ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                            ToolControlSystem.Enums.FieldTypes.Email,
                            item.Email));
                }
            }

            // The home location is always checked: it must exist, be active and have a type that
            // IsValidGeneralHomeLocation accepts. When it does not exist, the error carries a null
            // display name.
            ToolControlSystem.Wcf.WcfLocation item_home = new Getters.WcfLocationGetter(dbConnection).GetByPrimaryKey(item.HomeLocationId);

            if (!(item_home != null && !item_home.Deactivated && item_home.LocationType.IsValidGeneralHomeLocation()))
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id, ToolControlSystem.Enums.ValidationErrorTypes.Invalid,
                    ToolControlSystem.Enums.FieldTypes.HomeLocationId,
                    item_home?.DisplayName));
            }

            // First name, last name, middle initial and title all share the 50-character segment
            // limit; with ?., a null value compares as false and passes.
            if (item.LastName?.Length > EMPLOYEE_NAME_SEGMENT_MAX_LENGTH)
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.LastName,
                    item.LastName));
            }

            if (item.FirstName?.Length > EMPLOYEE_NAME_SEGMENT_MAX_LENGTH)
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.FirstName,
                    item.FirstName));
            }

            if (item.MiddleInitial?.Length > EMPLOYEE_NAME_SEGMENT_MAX_LENGTH)
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.MiddleInitial,
                    item.MiddleInitial));
            }

            if (item.Title?.Length > EMPLOYEE_NAME_SEGMENT_MAX_LENGTH)
            {
                result.Add(new ToolControlSystem.ValidationError(item.Id,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.Title,
                    item.Title));
            }

            return result;
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public overloads for checking one value alone; each creates a fresh EmployeeDb from the
        /// connection and forwards to the private version.
        /// </summary>
        public static bool ValidateBadge(string badge, int employeeId, DbConnection dbConnection, bool isServiceDb, out ToolControlSystem.ValidationError error)
        {
            return ValidateBadge(badge, employeeId, new Database.Update.EmployeeDb(dbConnection, isServiceDb), out error);
        }

        public static bool ValidateUserName(string userName, int employeeId, DbConnection dbConnection, bool isServiceDb, out ToolControlSystem.ValidationError error)
        {
            return ValidateUserName(userName, employeeId, new Database.Update.EmployeeDb(dbConnection, isServiceDb), out error);
        }

        /// <summary>
        /// Returns false with one error at the first failure, in this order: blank, too long (with
        /// the limit as extra text), then held by another employee. A null badge means none was
        /// supplied and passes, and so does a badge found on this same employee.
        /// </summary>
        private static bool ValidateBadge(string badge, int employeeId, Update.EmployeeDb employeeDb, out ToolControlSystem.ValidationError error)
        {
            error = null;
            if (badge != null)
            {
                if (string.IsNullOrWhiteSpace(badge))
                {
                    error = new ToolControlSystem.ValidationError(employeeId, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.Badge,
                    badge);
                    return false;
                }

                if (badge.Length > MAX_BADGE_LENGTH)
                {
                    error = new ToolControlSystem.ValidationError(employeeId,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.Badge,
                    badge, MAX_BADGE_LENGTH.ToString());
                    return false;
                }

                ToolControlSystem.Wcf.WcfEmployee existingBadge = employeeDb.GetByBadge(badge);
                if (existingBadge != null && existingBadge.Id != employeeId)
                {
                    error = new ToolControlSystem.ValidationError(employeeId, ToolControlSystem.Enums.FieldTypes.Badge, existingBadge.Id, badge);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same order and rules as the badge check, using the user-name limit and an id lookup
        /// where -1 means no employee holds the name.
        /// </summary>
        private static bool ValidateUserName(string userName, int employeeId, Update.EmployeeDb employeeDb, out ToolControlSystem.ValidationError error)
        {
            error = null;
            if (userName != null)
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    error = new ToolControlSystem.ValidationError(employeeId, ToolControlSystem.Enums.ValidationErrorTypes.Missing,
                    ToolControlSystem.Enums.FieldTypes.Username,
                    userName);
                    return false;
                }

                if (userName.Length > EMPLOYEE_USERNAME_MAX_LENGTH)
                {
                    error = new ToolControlSystem.ValidationError(employeeId,
                    ToolControlSystem.Enums.ValidationErrorTypes.TooLong,
                    ToolControlSystem.Enums.FieldTypes.Username,
                    userName, EMPLOYEE_USERNAME_MAX_LENGTH.ToString());
                    return false;
                }

                int existingId = employeeDb.GetIdForUserName(userName);
                if (existingId != -1 && existingId != employeeId)
                {
                    error = new ToolControlSystem.ValidationError(employeeId, ToolControlSystem.Enums.FieldTypes.Username, existingId, userName);
                    return false;
                }
            }

            return true;
        }
    }
}
