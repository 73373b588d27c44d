/*
 * Builds the tool activity report's columns and rows by reading WcfEventLog properties through
 * reflection. GetReportHeaders takes the columns from the layout or a default list and can append
 * an ID column for hot links. GetReportData resolves each header to a property and loads the
 * matching events over a short-lived connection. It then formats every value as text in the
 * request's culture and time zone, and headers that match no usable property give empty cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Database;
using Database.Getters;
using ToolControlReports.Nodes;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlReports
{
    /// <summary>
    /// Tool activity at the request's location (and the locations under it): tools going out and
    /// returning, newest first, times in the request's time zone; one column per WcfEventLog field
    /// named by the layout.
    /// </summary>
    public class ToolActivityReport : AbstractReport
    {
        /// <summary>
        /// Caps the events turned into rows; any beyond this, in the order the getter returns them,
        /// are dropped.
        /// </summary>
        public const int MAX_ROWS = 100000;

        private static readonly string[] mDefaultColumns =
        {
            nameof(WcfEventLog.EventTime), nameof(WcfEventLog.Action), nameof(WcfEventLog.EmployeeId),
            nameof(WcfEventLog.AffectedEmployeeId), nameof(WcfEventLog.ToolId), nameof(WcfEventLog.LocationSourceID),
            nameof(WcfEventLog.LocationDestID), nameof(WcfEventLog.WorkOrder), nameof(WcfEventLog.Quantity)
        };

        private static readonly List<int> mActivityActions = new List<int> { (int)LogActions.ToolRemovedFromInventory, (int)LogActions.ToolReturned };

        public ToolActivityReport(WcfReportRequestData request, ReportTreeNode layout) : base(request, layout)
        {
        }

        public override string Name => string.IsNullOrEmpty(Layout?.Name) ? "Tool activity" : Layout.Name;

        public override List<ReportHeader> GetReportHeaders(bool supportHotLinks, bool includeHiddenColumns, out int hiddenColumnCount)
        {
            // Layout children that name no usable property are dropped. Only a null layout or null
            // children fall back to the defaults, none of them hidden; an empty children list
            // gives no columns.
            var columns = Layout?.Children?.Where(n => Property(n.Name) != null).ToList()
                ?? mDefaultColumns.Select(c => new ReportTreeNode { Name = c }).ToList();
            hiddenColumnCount = columns.Count(c => c.Hidden);

            var headers = columns.Where(c => includeHiddenColumns || !c.Hidden)
                .Select(c => new ReportHeader(c.Name, c.DisplayName) { ReportHideColumn = c.Hidden }).ToList();
            // The ID column is appended last, marked NotForDisplay, only when hot links are wanted
            // and no header already uses it.
            if (supportHotLinks && headers.All(h => h.Name != nameof(WcfEventLog.ID)))
            {
                headers.Add(new ReportHeader(nameof(WcfEventLog.ID)) { NotForDisplay = true });
            }
            return headers;
        }

        public override List<string[]> GetReportData(List<ReportHeader> headers, WcfReportRequestData request)
        {
            // An unrecognised culture or time zone name throws here, before the database is
            // opened.
            var culture = string.IsNullOrEmpty(request.Culture) ? CultureInfo.CurrentCulture : new CultureInfo(request.Culture);
            var timeZone = string.IsNullOrEmpty(request.TimeZoneString) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneString);
            // Resolved once so the row loop only calls GetValue. A null entry gives that column
            // empty strings.
            var properties = headers.Select(h => Property(h.Name)).ToList();

            List<WcfEventLog> events;
            using (var connection = DalFactory.GetDbConnection(request.DbConnectionString))
            {
                connection.Open();
                events = new WcfEventLogGetter(connection).FilterByActionsAtLocation(mActivityActions, request.CurrentLocationId).Take(MAX_ROWS).ToList();
            }

            return events.Select(e => properties.Select(p => Format(p?.GetValue(e), culture, timeZone)).ToArray()).ToList();
        }

        private static PropertyInfo Property(string name)
        {
            var property = name == null ? null : typeof(WcfEventLog).GetProperty(name);
            // Only non-indexed properties qualify, and NeedsPocketLookup is excluded, so it never
            // becomes a column.
            return property?.GetIndexParameters().Length == 0 && property.Name != nameof(WcfEventLog.NeedsPocketLookup) ? property : null;
        }

        private static string Format(object value, CultureInfo culture, TimeZoneInfo timeZone)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case DateTime time:
                    // Stored times are treated as UTC whatever their Kind; for example, 14:00 in a
                    // UTC+2 zone shows as 16:00.
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time, DateTimeKind.Utc), timeZone).ToString(culture);
                case Enum e:
                    // The text comes from the resource key TypeName_Value in the request culture,
                    // for example LogActions_ToolReturned, and falls back to the enum name.
                    return EnumStrings.ResourceManager.GetString($"{e.GetType().Name}_{e}", culture) ?? e.ToString();
                case IFormattable f:
                    return f.ToString(null, culture);
                default:
                    return value.ToString();
            }
        }
    }
}
