using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Database.Validators
{
    /// <summary>
    /// Shared checks that return error lists, so callers can AddRange them directly.
    /// </summary>
    public static class ValidationHelper
    {

        /// <summary>
        /// A Validation error is generated if the supplied item is negative.
        /// </summary>
        /// <param name="value">The item to check for negative values.</param>
        /// <param name="itemId">Is used as Id in the created ValidationError</param>
        /// <param name="fType">FieldType to associate with the value. Used for displaying meaningful ValidationErrors on front ends.</param>
        public static List<ValidationError> CheckForNegative<T>(T value, int itemId, FieldTypes fType, string details) where T : struct, IComparable
        {
            List<ValidationError> vErrors = new List<ValidationError>();
            // Compares against default(T), which is zero for numeric types. For example, -1 gives
            // one NegativeValue error, while 0 gives none.
            if (Comparer<T>.Default.Compare(value, default(T)) < 0)
            {
                vErrors.Add(new ValidationError(itemId, ValidationErrorTypes.NegativeValue, fType, value.ToString(), details));
            }

            return vErrors;
        }

        /// <summary>
        /// A null value is treated as valid and yields an empty list.
        /// </summary>
        public static List<ValidationError> CheckForNegative<T>(T? value, int itemId, FieldTypes fType, string details) where T : struct, IComparable
        {
            List<ValidationError> vErrors = new List<ValidationError>();
            if (value.HasValue)
            {
                vErrors.AddRange(CheckForNegative(value.Value, itemId, fType, details));
            }
            return vErrors;
        }
    }
}
