using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// Compares the bound value with the converter parameter; a value that is not IComparable
    /// (null included) gives false.
    /// </summary>
    public abstract class AbstractEqualConverter : IValueConverter
    {
        protected abstract bool CompareToParameter(IComparable value, object parameter);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IComparable comparable && CompareToParameter(comparable, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
