/*
 * Turns a battery object into a vertical gradient brush drawn like a fill gauge. Light gray covers
 * the top part and a coloured band covers the bottom share equal to the charge fraction. A missing
 * or unset value, or an absent battery, gives a plain white brush.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace KeylessEntry.Converters
{
    public class WcfBatteryToFillBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var battery = value as WcfBattery;
            var issueValue = value == null || ConverterUtils.ValueHasBadBinding(value) || battery == null ||
                battery.BatteryState.IsBatteryPresent() == false;

            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            };

            if (issueValue == true)
            {
                brush.GradientStops.Add(new GradientStop(Colors.White, 0));
                return brush;
            }

            // A capacity of zero is treated as empty, which avoids dividing by zero.
            double chargeLevelPercent = battery.ChargeCapacity == 0 ? 0.0 : (double)battery.ChargeLevel / (double)battery.ChargeCapacity;

            double red;
            double green;

            if (battery.BatteryState == BatteryState.BatteryCharging)
            {
                red = 1;
                green = 0;
            }
            else
            {
                // The colour shifts from red to green as charge rises, and both channels are
                // scaled so the larger one is 1. At 0.75, green becomes 1 and red becomes 0.333,
                // giving (85,255,0). At 0.5 both are 1, giving yellow.
                green = chargeLevelPercent;
                red = 1 - chargeLevelPercent;
                var max = Math.Max(green, red);

                green = green / max;
                red = red / max;
            }

            // Two stops share the offset 1 - fraction, so the colour change is a hard edge. Below
            // the last stop the fill colour continues to the bottom.
            brush.GradientStops.Add(new GradientStop(Colors.LightGray, 0));
            brush.GradientStops.Add(new GradientStop(Colors.LightGray, 1 - chargeLevelPercent));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(255, (byte)(255 * red), (byte)(255 * green), 0), 1 - chargeLevelPercent));

            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
