/*
 * Binding converter giving true only for a string with at least one non-whitespace character; it
 * works one way only.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace KeylessEntry.Converters
{
    /// <summary>
    /// True when the bound string has visible text.
    /// </summary>
    public class StringNotNullOrWhiteSpaceToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a string, null included, becomes null through the as cast, so it
            // gives false.
            return !string.IsNullOrWhiteSpace(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
