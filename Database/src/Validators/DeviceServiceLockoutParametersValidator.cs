/*
 * Checks the two lockout numbers separately and collects up to two errors. Each check is also
 * public on its own, returning true when valid and handing back the error or null through its out
 * parameter.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    /// <summary>
    /// Checks the device service-access lockout settings: at least one attempt is allowed, and a
    /// lockout lasts at least one minute.
    /// </summary>
    public static class DeviceServiceLockoutParametersValidator
    {
        public const int MIN_ALLOWED_ATTEMPTS = 1;
        public const int MIN_LOCKOUT_DURATION_MINUTES = 1;

        public static List<ValidationError> Validate(DeviceServiceLockoutParameters item, DbConnection dbConnection, bool isServiceDb)
        {
            var errors = new List<ValidationError>();
            // Both checks always run, so a caller sees both problems at once.
            if (!ValidateDeviceServiceLockoutAttempts(item.AllowedAttempts, out var attemptsError))
                errors.Add(attemptsError);
            if (!ValidateDeviceServiceLockoutDuration(item.LockoutDuration, out var durationError))
                errors.Add(durationError);
            return errors;
        }

        /// <summary>
        /// Uses a lifted comparison, so a null count compares false and fails with a null value in
        /// the error. For example, 0 fails with "&gt;= 1" and 1 passes.
        /// </summary>
        public static bool ValidateDeviceServiceLockoutAttempts(int? allowedAttempts, out ValidationError error)
        {
            error = allowedAttempts >= MIN_ALLOWED_ATTEMPTS ? null
                : new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.DeviceServiceAccessAllowedAttempts, allowedAttempts?.ToString(), $">= {MIN_ALLOWED_ATTEMPTS}");
            return error == null;
        }

        /// <summary>
        /// Null fails in the same way, so an unset duration is an error rather than "no lockout".
        /// </summary>
        public static bool ValidateDeviceServiceLockoutDuration(int? lockoutDurationMinutes, out ValidationError error)
        {
            error = lockoutDurationMinutes >= MIN_LOCKOUT_DURATION_MINUTES ? null
                : new ValidationError(-1, ValidationErrorTypes.InvalidValue, FieldTypes.DeviceServiceAccessLockoutDuration, lockoutDurationMinutes?.ToString(), $">= {MIN_LOCKOUT_DURATION_MINUTES}");
            return error == null;
        }
    }
}
