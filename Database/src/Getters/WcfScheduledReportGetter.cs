/*
 * Maps ScheduledReports rows to WcfScheduledReport objects. ColumnNames lists the columns
 * selected, and ExtractFromDataReader reads them back by the same names, so a column added to one
 * must be added to the other.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads the reports scheduled to be sent to an employee or a group.
    /// </summary>
    public class WcfScheduledReportGetter : AbstractGetter<WcfScheduledReport>
    {
        public WcfScheduledReportGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table { get; } = "ScheduledReports";
        protected override string LocalAlias { get; } = "sr";
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID", "Description", "LocationId", "DestEmployeeId", "DestGroupId", "ReportStandardId", "ReportCustomId", "DayOfWeek", "DayOfMonth",
            "TimeOfDayMinutes", "TimeZoneId", "AttachmentType", "DateTimeFormat", "Language"
        };

        public override WcfScheduledReport ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID gives null instead of a report with default fields.
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;
            // The destination is an employee or a group, and the report is a standard or a custom
            // one, so each of these pairs is read as nullable; DayOfWeek and DayOfMonth are
            // nullable too. AttachmentType and Language are cast from the stored int with no range
            // check, so an unknown number becomes an unnamed enum value rather than an error.
            return new WcfScheduledReport
            {
                Id = id.Value,
                Description = ReadString(dr, "Description"),
                LocationId = ReadInt(dr, "LocationId"),
                DestEmployeeId = ReadNullableInt(dr, "DestEmployeeId"),
                DestGroupId = ReadNullableInt(dr, "DestGroupId"),
                ReportStandardId = ReadNullableInt(dr, "ReportStandardId"),
                ReportCustomId = ReadNullableInt(dr, "ReportCustomId"),
                DayOfWeek = ReadNullableInt(dr, "DayOfWeek"),
                DayOfMonth = ReadNullableInt(dr, "DayOfMonth"),
                TimeOfDayMinutes = ReadInt(dr, "TimeOfDayMinutes"),
                TimeZoneId = ReadString(dr, "TimeZoneId"),
                AttachmentType = (ReportAttachmentTypes)ReadInt(dr, "AttachmentType"),
                DateTimeFormat = ReadString(dr, "DateTimeFormat"),
                Language = (Languages)ReadInt(dr, "Language")
            };
        }
    }
}
