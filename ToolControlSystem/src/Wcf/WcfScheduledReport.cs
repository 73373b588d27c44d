using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A report that is run and mailed on a schedule (a row of the ScheduledReports table). It
    /// runs at TimeOfDayMinutes (in TimeZoneId) on the days set in DayOfWeek (bit 0 Sunday to
    /// bit 6 Saturday), or else on DayOfMonth (-1 for the last day of the month).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfScheduledReport : ILoggable, I_IdObject
    {
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Description { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? ReportStandardId { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? ReportCustomId { get; set; }

        /// <summary>
        /// The location the report is run for.
        /// </summary>
        [IsDbForeignKey]
        [DataMember]
        public int LocationId { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? DestEmployeeId { get; set; }

        [IsDbNullable]
        [IsDbForeignKey]
        [DataMember]
        public int? DestGroupId { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? DayOfWeek { get; set; }

        [IsDbNullable]
        [DataMember]
        public int? DayOfMonth { get; set; }

        [DataMember]
        public int TimeOfDayMinutes { get; set; }

        [DataMember]
        public string TimeZoneId { get; set; }

        /// <summary>
        /// Culture name the report's dates and numbers are formatted in.
        /// </summary>
        [DataMember]
        public string DateTimeFormat { get; set; }

        [DataMember]
        public Languages Language { get; set; }

        [DataMember]
        public ReportAttachmentTypes AttachmentType { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// The first scheduled run (UTC) after afterUtc; DateTime.MaxValue when none is found in
        /// the coming year.
        /// </summary>
        public DateTime GetNextScheduledTime(DateTime afterUtc)
        {
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
            DateTime localStart = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), zone).Date;
            for (int i = 0; i <= 366; i++)
            {
                DateTime day = localStart.AddDays(i);
                if (!IsScheduledDay(day))
                {
                    continue;
                }

                DateTime local = DateTime.SpecifyKind(day.AddMinutes(TimeOfDayMinutes), DateTimeKind.Unspecified);
                if (zone.IsInvalidTime(local))
                {
                    // A time skipped by a clock change runs an hour later.
                    local = local.AddHours(1);
                }

                DateTime utc = TimeZoneInfo.ConvertTimeToUtc(local, zone);
                if (utc > afterUtc)
                {
                    return utc;
                }
            }
            return DateTime.MaxValue;
        }

        private bool IsScheduledDay(DateTime day)
        {
            if (DayOfWeek.HasValue)
            {
                return (DayOfWeek.Value & (1 << (int)day.DayOfWeek)) != 0;
            }
            if (DayOfMonth.HasValue)
            {
                // A day past the end of a short month runs on its last day.
                int lastDay = DateTime.DaysInMonth(day.Year, day.Month);
                return day.Day == (DayOfMonth.Value == -1 ? lastDay : Math.Min(DayOfMonth.Value, lastDay));
            }
            return false;
        }

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append("Description = " + Description + "; ");
            sb.Append($"{nameof(ReportStandardId)} = {ReportStandardId}; ");
            sb.Append($"{nameof(ReportCustomId)} = {ReportCustomId}; ");
            sb.Append($"{nameof(LocationId)} = {LocationId}; ");
            sb.Append($"{nameof(DestEmployeeId)} = {DestEmployeeId}; ");
            sb.Append($"{nameof(DestGroupId)} = {DestGroupId}; ");
            sb.Append($"{nameof(DayOfWeek)} = {DayOfWeek}; ");
            sb.Append($"{nameof(DayOfMonth)} = {DayOfMonth}; ");
            sb.Append($"{nameof(TimeOfDayMinutes)} = {TimeOfDayMinutes}; ");
            sb.Append("TimeZoneId = " + TimeZoneId + "; ");
            sb.Append("DateTimeFormat = " + DateTimeFormat + "; ");
            sb.Append($"{nameof(Language)} = {Language}; ");
            sb.Append($"{nameof(AttachmentType)} = {AttachmentType}; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }
}
