using System;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// Determines if a value does not equal a specified value.
    /// </summary>
    public class IsNotEqualConverter : AbstractEqualConverter
    {
        /// <inheritdoc />
        protected override bool CompareToParameter(IComparable value, object parameter)
        {
            // Uses the value's own Equals, so a parameter of another type always counts as not
            // equal.
            return !value.Equals(parameter);
        }
    }
}
