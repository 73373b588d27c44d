/*
 * Turns stored schedule values into text for the current culture. Day codes are bit masks of
 * weekdays, and times are minutes since midnight. InitScheduledReportTimeDisplay uses both
 * helpers' logic to build the date, time and zone text and the attachment format text for a
 * scheduled report.
 */
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using System.ComponentModel;
using System.Globalization;

namespace ToolControlSystem
{
    public static class DayTimeFormatting
    {
        public static string DayCodeToString(int dayCode)
        {
            var startDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            var dayNames = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;

            var selectedDays = new bool[7] { false, false, false, false, false, false, false };

            // Bit i maps to DayOfWeek i, so bit 0 is Sunday and bit 6 is Saturday. Higher bits are
            // ignored.
            for (int i = 0; i < 7; ++i)
            {
                var dayBit = 1 << i;
                selectedDays[i] = (dayCode & dayBit) != 0;   
            }

            var displayString = new System.Text.StringBuilder();
            // Walks all seven days starting from the culture's first day of the week and wraps
            // after Saturday. For example, dayCode 34 (bits 1 and 5) with Monday first gives "Mon
            // Fri ", with a trailing space. A code of 0 gives an empty string.
            for (int i = 0; i < 7; ++i)
            {
                if (selectedDays[(int)startDay])
                {
                    displayString.AppendFormat("{0} ", dayNames[(int)startDay]);
                }
                ++startDay;
                if (startDay > DayOfWeek.Saturday)
                    startDay = DayOfWeek.Sunday;
            }

            return displayString.ToString();
        }

        public static string TimeToString(int timeMinutes)
        {
            // Only the hour and minute parts are used, so 1500 minutes (1 day 1 hour) shows as
            // 1:00. Negative minutes produce negative parts that the DateTime constructor rejects.
            var time = new TimeSpan(0, timeMinutes, 0);
            var displayValue = new DateTime(1, 1, 1, time.Hours, time.Minutes, 0);

            return displayValue.ToShortTimeString();
        }

        public static void InitScheduledReportTimeDisplay(WcfScheduledReport report, out string timePretty, out string formatPretty)
        {
            var time = TimeSpan.FromMinutes(report.TimeOfDayMinutes);

            string datePretty;

            // DayOfWeek takes precedence over DayOfMonth. A DayOfMonth of -1 means the last day of
            // the month, and a report with neither value throws.
            if (report.DayOfWeek.HasValue)
            {
                datePretty = DayCodeToString(report.DayOfWeek.Value);
            }
            else if (report.DayOfMonth.HasValue && report.DayOfMonth == -1)
            {
                datePretty = LocalizedEnums.EnumStrings.ScheduledReportDateTypes_LastDayOfMonth;
            }
            else if (report.DayOfMonth.HasValue)
            {
                datePretty = $"{EnumStrings.ScheduledReportDateTypes_DayOfMonth} {report.DayOfMonth}";
            }
            else
            {
                throw new NotSupportedException();
            }

            // FindSystemTimeZoneById throws for an unknown id. The standard name is shown even
            // when daylight time applies.
            timePretty = $"{datePretty} {new DateTime(1, 1, 1, time.Hours, time.Minutes, 0).ToShortTimeString()} {System.TimeZoneInfo.FindSystemTimeZoneById(report.TimeZoneId).StandardName}";

            TypeConverter localEnumConverter = TypeDescriptor.GetConverter(typeof(Languages));
            // The language enum is localized through its TypeConverter using the current UI
            // culture. DateTimeFormat is appended as stored.
            formatPretty = $"{ReportAttachmentLocalizer.GetLocalized(report.AttachmentType)}, {localEnumConverter.ConvertToString(null, CultureInfo.CurrentUICulture, report.Language)} {report.DateTimeFormat}";
        }
    }
}
