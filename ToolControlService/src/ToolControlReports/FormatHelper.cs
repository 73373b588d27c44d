using System;
using System.Collections.Generic;
using System.Globalization;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    public static class FormatHelper
    {
        /// <summary>
        /// Lines shown under an exported report's title: its location, the date range when one is
        /// given, and when it was made in the report's time zone.
        /// </summary>
        public static List<string> ExportSubTitlesGetter(AbstractReport report, WcfLocation location, DateTime? start, DateTime? end, TimeZoneInfo timeZone)
        {
            var subTitles = new List<string>();
            if (location != null)
            {
                subTitles.Add($"{GUIStrings.Location}: {location.Name}");
            }
            if (start.HasValue)
            {
                subTitles.Add($"{GUIStrings.DateStart}: {start.Value.ToString(CultureInfo.CurrentCulture)}");
            }
            if (end.HasValue)
            {
                subTitles.Add($"{GUIStrings.DateEnd}: {end.Value.ToString(CultureInfo.CurrentCulture)}");
            }
            var zone = timeZone ?? TimeZoneInfo.Local;
            subTitles.Add($"{TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).ToString(CultureInfo.CurrentCulture)} ({zone.DisplayName})");
            return subTitles;
        }
    }
}
