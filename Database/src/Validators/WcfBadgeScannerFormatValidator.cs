/*
 * Checks an active badge scanner format's config file timestamp, first cutting it to whole seconds
 * in place and then requiring it to lie within the SQL Server datetime range. Inactive formats are
 * returned with no errors and are left unchanged.
 */
using Common;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfBadgeScannerFormatValidator
    {
        public static List<ValidationError> Validate(this WcfBadgeScannerFormat item)
        {
            var errors = new List<ValidationError>();

            if(item.Active)
            {
                // The trim writes back into the item, so the caller keeps the seconds-precision
                // value.
                item.ConfigFileTimeStamp = DateTimeTrimmer.TrimToSeconds(item.ConfigFileTimeStamp);

                if (item.ConfigFileTimeStamp < System.Data.SqlTypes.SqlDateTime.MinValue.Value || item.ConfigFileTimeStamp > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                {
                    // The hh specifier gives a 12-hour clock with no AM/PM marker in the reported
                    // value.
                    errors.Add(new ValidationError(-1, ValidationErrorTypes.InvalidFormat, FieldTypes.None, item.ConfigFileTimeStamp.ToString("MM/dd/yyyy hh:mm"), "WcfBadgeScannerFormat.ConfigFileTimeStamp"));
                }
            }

            return errors;

        }
    }
}
