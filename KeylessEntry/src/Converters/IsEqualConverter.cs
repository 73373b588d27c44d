using System;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// Determines if a value is equal to a specified value.
    /// </summary>
    public class IsEqualConverter : AbstractEqualConverter
    {
        /// <inheritdoc />
        protected override bool CompareToParameter(IComparable value, object parameter)
        {
            // Uses the value's own Equals, so the parameter must have the same type; for example,
            // the int 1 does not equal the string "1".
            return value.Equals(parameter);
        }
    }
}
