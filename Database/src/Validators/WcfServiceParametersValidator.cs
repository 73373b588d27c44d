/*
 * Checks a WcfServiceParameters object and returns every problem found as a list of
 * ValidationError, where an empty list means no problems. Validate cleans the item's strings
 * first. It then visits each optional section or value in a fixed order and skips the ones that
 * are null. Nested sections go to their own validators, which get the same connection and flag
 * where they take them. Plain numbers go through the range checks below, which can also be called
 * on their own.
 */
using System.Collections.Generic;
using System.Data.Common;
using Common;
using Database.DisplayClasses;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfServiceParametersValidator
    {
        /// <summary>
        /// Shutdown delay bounds in seconds, both inclusive: 30 and 600 pass, while 29 and 601
        /// fail.
        /// </summary>
        public static readonly int MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS = 30;
        public static readonly int DEFAULT_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS = 30;
        public static readonly int MAX_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS = 600;

        /// <summary>
        /// Past-due length bounds in minutes, both inclusive; the check below also accepts 0, even
        /// though it is under the minimum.
        /// </summary>
        public static readonly int MIN_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES = 10;
        public static readonly int MAX_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES = 44640;

        /// <summary>
        /// Banner font size bounds, both inclusive: 12 through 36 pass.
        /// </summary>
        public const int DEVICE_BANNER_FONT_SIZE_DEFAULT = 28;
        public const int DEVICE_BANNER_FONT_SIZE_MIN     = 12;
        public const int DEVICE_BANNER_FONT_SIZE_MAX     = 36;

        /// <summary>
        /// Collects errors from all sections rather than stopping at the first, so a caller gets
        /// one combined list. The password and connection are only passed on to the nested SMTP,
        /// lockout and authentication validators.
        /// </summary>
        public static List<ValidationError> Validate(this WcfServiceParameters item, string updatedSmtpPassword, DbConnection dbConnection, bool isServiceDb)
        {
            // Runs before any check, so every rule below sees the strings as this call leaves
            // them.
            item.CleanUpStringProperties();

            var errors = new List<ValidationError>();
            if (item.SmtpParams != null)
            {
                errors.AddRange(item.SmtpParams.Validate(updatedSmtpPassword, dbConnection, isServiceDb));
            }
            if (item.DeviceServiceParams != null)
            {
                errors.AddRange(DeviceServiceLockoutParametersValidator.Validate(item.DeviceServiceParams, dbConnection, isServiceDb));
            }
            if (item.AuthenticationParams != null)
            {
                errors.AddRange(AuthenticationParametersValidator.Validate(item.AuthenticationParams, dbConnection));
            }
            // The range helpers for past-due length and shutdown delay reject null themselves.
            // Here a null value means it is not being set, so it is skipped without an error.
            if (item.IssuedToolsPastDueTimeLength != null)
            {
                if (!ValidateIssuedToolsPastDueTimeLength(item.IssuedToolsPastDueTimeLength, out var valError))
                {
                    errors.Add(valError);
                }
            }
            if (item.DeviceBatteryControlShutdownDelaySeconds != null)
            {
                if (!ValidateDeviceBatteryControlShutdownDelay(item.DeviceBatteryControlShutdownDelaySeconds, out var valError))
                {
                    errors.Add(valError);
                }
            }
            if (item.ToolDisplayFormattingPrimary != null)
            {
                errors.AddRange(ToolDisplayFormatting.Validate(item.ToolDisplayFormattingPrimary));
            }
            if (item.ToolDisplayFormattingDetails != null)
            {
                errors.AddRange(ToolDisplayFormatting.Validate(item.ToolDisplayFormattingDetails));
            }
            if (item.BadgeScannerFormat != null)
            {
                errors.AddRange(item.BadgeScannerFormat.Validate());
            }
            if (item.DeviceBannerFontSize != null)
            {
                if (!ValidateDeviceBannerFontSize(item.DeviceBannerFontSize, out var valError))
                {
                    errors.Add(valError);
                }
            }
            return errors;
        }

        public static bool ValidateDeviceBatteryControlShutdownDelay(int? deviceBatteryControlShutdownDelay, out ValidationError error)
        {
            // Null fails here, unlike in the font size check. The message shows the allowed range,
            // for example "30 - 600".
            if (deviceBatteryControlShutdownDelay != null && deviceBatteryControlShutdownDelay >= MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS && deviceBatteryControlShutdownDelay <= MAX_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS)
            {
                error = null;
                return true;
            }

            error = new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.IssuedToolsPastDueTimeLength, deviceBatteryControlShutdownDelay?.ToString(), $"{MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS} - {MAX_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS}");
            return false;
        }

        public static bool ValidateIssuedToolsPastDueTimeLength(int? issuedToolsPastDueTimeLength, out ValidationError error)
        {
            // Zero is accepted as a case of its own; any other value must be in range, so 0 and 10
            // pass while 5 and 44641 fail.
            if (issuedToolsPastDueTimeLength != null && (issuedToolsPastDueTimeLength == 0 || (issuedToolsPastDueTimeLength >= MIN_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES && issuedToolsPastDueTimeLength <= MAX_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES)))
            {
                error = null;
                return true;
            }

            error = new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.IssuedToolsPastDueTimeLength, issuedToolsPastDueTimeLength?.ToString(), $"{MIN_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES} - {MAX_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES}");
            return false;
        }

        public static bool ValidateDeviceBannerFontSize(int? deviceBannerFontSize, out ValidationError error)
        {
            // Null counts as valid here, so a missing size passes. A value of 11 or 37 produces an
            // error whose text names the 12 - 36 range.
            if (deviceBannerFontSize == null || (deviceBannerFontSize <= DEVICE_BANNER_FONT_SIZE_MAX && deviceBannerFontSize >= DEVICE_BANNER_FONT_SIZE_MIN))
            {
                error = null;
                return true;
            }

            error = new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.Id, deviceBannerFontSize?.ToString(), $"Device banner font size valid range: {DEVICE_BANNER_FONT_SIZE_MIN} - {DEVICE_BANNER_FONT_SIZE_MAX}");
            return false;
        }
    }
}
