/*
 * Picks black or white text for a given background brush. A weighted darkness score is computed
 * from the brush colour, or from the most extreme stop of a linear gradient, and is then compared
 * against 0.5.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Globalization;
using System.Linq;

namespace KeylessEntry.Converters
{
    public class BackgroundColorToForegroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or an unset binding value falls back to black text rather than
            // throwing.
            if (value == null || ConverterUtils.ValueHasBadBinding(value))
            {
                return new SolidColorBrush(Colors.Black);
            }

            double lumen;

            if (value is ImmutableSolidColorBrush immutBscBrush)
            {
                lumen = ConvertColorToLumen(immutBscBrush.Color);
            }
            else if (value is SolidColorBrush scBrush)
            {
                lumen = ConvertColorToLumen(scBrush.Color);
            }
            else if (value is LinearGradientBrush lgBrush)
            {
                // Determine the brush color that is most extreme in terms of lumen (light or dark)

                lumen = 0.5;    // Start with the neutral value.
                double maxLumenDelta = 0.0;

                // The stop whose score lies farthest from 0.5 wins, and on a tie the earlier stop
                // is kept. With no stops the score stays at 0.5, which yields white.
                foreach (Color color in lgBrush.GradientStops.Select(gs => gs.Color).Distinct().ToList())
                {
                    double lumenTemp = ConvertColorToLumen(color);
                    double lumenDelta = Math.Abs(0.5 - lumenTemp);

                    if (lumenDelta > maxLumenDelta)
                    {
                        maxLumenDelta = lumenDelta;
                        lumen = lumenTemp;
                    }
                }
            }
            else
            {
                // Any other brush type, including an immutable gradient brush, is rejected with an
                // exception.
                throw new InvalidOperationException("Value must be of type SolidColorBrush or LinearGradientBrush");
            }

            if (lumen < 0.5)
            {
                return new SolidColorBrush(Colors.Black);
            }

            return new SolidColorBrush(Colors.White);
        }

        internal static double ConvertColorToLumen(Color color)
        {
            // Returns darkness rather than brightness. White (255,255,255) gives 0 and so black
            // text, black gives 1 and so white text, and pure red (255,0,0) gives 0.701 and so
            // white text.
            return 1 - (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
