/*
 * Checks a device record before it is stored. Its string properties are first normalized through
 * CleanUpStringProperties. The check then requires a serial number and caps four free-text fields
 * at fixed lengths. Every problem found is returned in one list rather than stopping at the first.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfDeviceValidator
    {
        /// <summary>
        /// Length caps for the four optional text fields. Each cap is also written into its error's
        /// detail text, so the user sees the limit.
        /// </summary>
        public const int DEVICE_SOFTWAREVERSION_MAX_LENGTH = 32;
        public const int DEVICE_PCINFO_MAX_LENGTH = 255;
        public const int DEVICE_OSVERSION_MAX_LENGTH = 64;
        public const int DEVICE_HWINFO_MAX_LENGTH = 255;

        public static List<ValidationError> Validate(this WcfDevice item, DbConnection dbConnection, bool isServiceDb)
        {
            // Cleanup runs before any check, so the whitespace and length tests below see the
            // cleaned values.
            item.CleanUpStringProperties();
            List<ValidationError> errorList = new List<ValidationError>();

            if (string.IsNullOrWhiteSpace(item.SerialNumber))
            {
                // Errors are keyed by InventoryLocationId rather than by serial number, so a
                // missing serial still has an identifier to report against.
                errorList.Add(new ValidationError(item.InventoryLocationId, ValidationErrorTypes.RequiredValueMissing, FieldTypes.SerialNumber, string.Empty));
            }

            // For a null string the null-conditional gives a null int, and null > 32 is false, so
            // an absent SoftwareVersion passes; only a present string of 33 or more characters
            // fails.
            if (item.SoftwareVersion?.Length > DEVICE_SOFTWAREVERSION_MAX_LENGTH)
            {
                errorList.Add(new ValidationError(item.InventoryLocationId, ValidationErrorTypes.DataTypeTooHigh, FieldTypes.Undefined, item.SoftwareVersion, $"{GUIStrings.SoftwareVersion}: {GUIStrings.Max} = {DEVICE_SOFTWAREVERSION_MAX_LENGTH}"));
            }

            if (item.PcInfo?.Length > DEVICE_PCINFO_MAX_LENGTH)
            {
                errorList.Add(new ValidationError(item.InventoryLocationId, ValidationErrorTypes.DataTypeTooHigh, FieldTypes.Undefined, item.PcInfo, $"{GUIStrings.PcInfo}: {GUIStrings.Max} = {DEVICE_PCINFO_MAX_LENGTH}"));
            }

            if (item.OsVersion?.Length > DEVICE_OSVERSION_MAX_LENGTH)
            {
                errorList.Add(new ValidationError(item.InventoryLocationId, ValidationErrorTypes.DataTypeTooHigh, FieldTypes.Undefined, item.OsVersion, $"{GUIStrings.OsVersion}: {GUIStrings.Max} = {DEVICE_OSVERSION_MAX_LENGTH}"));
            }

            if (item.HwInfo?.Length > DEVICE_HWINFO_MAX_LENGTH)
            {
                errorList.Add(new ValidationError(item.InventoryLocationId, ValidationErrorTypes.DataTypeTooHigh, FieldTypes.Undefined, item.HwInfo, $"{GUIStrings.HwInfo}: {GUIStrings.Max} = {DEVICE_HWINFO_MAX_LENGTH}"));
            }

            // An empty list means the device passed; since every check runs, one call can report,
            // say, a missing serial and an overlong HwInfo together.
            return errorList;
        }
    }
}
