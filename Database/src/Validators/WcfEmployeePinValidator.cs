/*
 * Validates an employee PIN change. A plain PIN is checked for being present, numeric,
 * non-negative, made only of digits and between 4 and 8 characters long, while a record carrying
 * only a hash is accepted as is. Validate picks the path and ValidateEnteredPin does the checks,
 * returning after the first failure it meets. CreateValidationError builds each error with the PIN
 * value masked.
 */
using Common;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
    public static class WcfEmployeePinValidator
    {
        /// <summary>
        /// Inclusive bounds on the PIN's character count, so leading zeros count: "0012" has length
        /// 4 and passes.
        /// </summary>
        public const int EMPLOYEE_PIN_MINIMUM_LENGTH = 4;
        public const int EMPLOYEE_PIN_MAXIMUM_LENGTH = 8;

        public static List<ValidationError> Validate(this WcfEmployeePin employeePin)
        {
            employeePin.CleanUpStringProperties();
            // A plain Pin takes priority over a Hash; only when both are null is the value
            // reported missing.
            if (employeePin.Pin != null)
            {
                return ValidateEnteredPin(employeePin.Pin, employeePin.EmployeeId);
            }
            else if (employeePin.Hash == null)
            {
                return new List<ValidationError>() { CreateValidationError(employeePin.EmployeeId, ValidationErrorTypes.RequiredValueMissing) };
            }
            // Only a Hash is present, which is accepted without further checks.
            return new List<ValidationError>(0);
        }

        public static List<ValidationError> ValidateEnteredPin(string employeePin, int employeeId)
        {
            List<ValidationError> validationErrors = new List<ValidationError>();
            if (employeePin == null || employeePin.Length == 0)
            {
                validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.RequiredValueMissing));
                return validationErrors;
            }

            int pin;
            // int.TryParse rejects letters and also values beyond int range, so an all-digit
            // "99999999999" is reported as not numeric rather than too long.
            if (!int.TryParse(employeePin, out pin))
            {
                validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.PinNotNumeric));
                return validationErrors;
            }
            
            // TryParse accepts a leading sign, so "-123" reaches here and is rejected as negative.
            if (pin < 0)
            {
                validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.PinNegative));
                return validationErrors;
            }
            // Still needed after the parse, because TryParse allows surrounding whitespace and a
            // leading "+": "+1234" parses yet fails this digit test.
            for(int i = 0; i < employeePin.Length; i++)
            {
                if(!char.IsDigit(employeePin[i]))
                {
                    validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.DataTypeWrong, $"VALID => 0-9"));
                    return validationErrors;
                }
            }

            // Length is checked last and counts characters. For example, "123" yields
            // DataTypeTooLow, while "123456789" parses as an int and yields DataTypeTooHigh.
            if (employeePin.Length > EMPLOYEE_PIN_MAXIMUM_LENGTH)
            {
                validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.DataTypeTooHigh, $"{GUIStrings.Max} = {EMPLOYEE_PIN_MAXIMUM_LENGTH}"));
            }
            else if(employeePin.Length < EMPLOYEE_PIN_MINIMUM_LENGTH)
            {
                validationErrors.Add(CreateValidationError(employeeId, ValidationErrorTypes.DataTypeTooLow, $"{GUIStrings.Min} = {EMPLOYEE_PIN_MINIMUM_LENGTH}"));
            }

            return validationErrors;
        }

        private static ValidationError CreateValidationError(int employeeId, ValidationErrorTypes errorType, string details = null)
        {
            // Every error built here reports "****" as the offending value, so the entered PIN is
            // not carried in the error.
            return new ValidationError(employeeId, errorType, FieldTypes.StonePin, "****", details);
        }
    }
}
