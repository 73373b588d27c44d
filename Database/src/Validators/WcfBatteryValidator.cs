/*
 * Validates a battery record by checking its serial number, manufacturing date, last-updated time
 * and slot, adding one error per failed check. The two public string helpers return null when a
 * value is valid and a short reason otherwise. The serial number check pulls a date out of the
 * serial and runs it through the same manufacturing-date rules. Each error carries a slot-derived
 * id so that errors from regular slots and UPS slots stay apart.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfBatteryValidator
    {
        public static List<ValidationError> Validate(this WcfBattery item)
        {
            item.CleanUpStringProperties();

            List<ValidationError> errors = new List<ValidationError>();

            // For example, UPS slot 3 reports as 103 and regular slot 3 as 3. Ids stay distinct as
            // long as regular slot numbers stay below 100.
            int id = item.UpsSlot ? item.Slot + 100 : item.Slot;

            var serialNumberError = ValidateSerialNumber(item.SerialNumber);
            if (serialNumberError != null)
                errors.Add(new ValidationError(id, ValidationErrorTypes.InvalidFormat, FieldTypes.BatterySerialNumber, item.SerialNumber, serialNumberError));

            var manufacturingDateError = ValidateManufacturingDate(item.ManufacturingDate);
            if (manufacturingDateError != null)
                errors.Add(new ValidationError(id, ValidationErrorTypes.InvalidFormat, FieldTypes.BatteryManufacturingDate, manufacturingDateError));

            // Only the lower bound is checked here, so the default DateTime.MinValue is caught.
            if (item.LastUpdatedTime < SqlDateTime.MinValue.Value)
                errors.Add(new ValidationError(id, ValidationErrorTypes.InvalidFormat, FieldTypes.BatteryLastUpdated, item.LastUpdatedTime.ToLongTimeString()));

            // Slot numbers start at 1, so 0 or a negative slot is rejected. The error still uses
            // the offset id.
            if (item.Slot < 1)
                errors.Add(new ValidationError(id, ValidationErrorTypes.InvalidFormat, FieldTypes.BatterySlot, item.Slot.ToString()));

            return errors;
        }

        public static string ValidateSerialNumber(string serialNumber)
        {
            // A null serial has a null length, which is not equal to 15, so it produces "LENGTH:
            // != 15" with an empty length.
            if (serialNumber?.Length != 15)
                return $"LENGTH: {serialNumber?.Length} != {15}";

            // A serial that has the right length but no readable date fails here, before the date
            // range rules are applied.
            var date = WcfBattery.ExtractManufacturingDateFromSerialNumber(serialNumber);
            if (date == null)
                return $"NON-PARSABLE DATE";

            return ValidateManufacturingDate(date.Value);
        }

        public static string ValidateManufacturingDate(DateTime manufacturingDate)
        {
            if (manufacturingDate < SqlDateTime.MinValue.Value)
                return manufacturingDate.ToShortDateString();

            // Accepted years run from 2010 to the current UTC year. For example, 2009 gives "YEAR:
            // 2009 < 2010", and next year's date is rejected until that year begins in UTC.
            if (manufacturingDate.Year < 2010)
                return $"YEAR: {manufacturingDate.Year} < {2010}";
            if (manufacturingDate.Year > DateTime.UtcNow.Year)
                return $@"YEAR: {manufacturingDate.Year} > {DateTime.UtcNow.Year}";

            return null;
        }
    }
}
