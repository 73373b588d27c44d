using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// Turns a number of pixels into the same thickness on all four sides.
    /// </summary>
    public class IntToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int pixels ? new Thickness(pixels) : new Thickness(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
