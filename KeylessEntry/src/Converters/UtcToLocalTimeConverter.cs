using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// Shows a UTC time as local time; anything that is not a DateTime passes through.
    /// </summary>
    public class UtcToLocalTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime utc ? utc.ToLocalTime() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
