using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for work shifts. The shift id goes into DataIDIs; a shift's times are
    /// written as "day code: start - end" with the stored numbers.
    /// </summary>
    public static class ShiftLogBuilder
    {
        private static string FormatTimes(int dayCode, int startTime, int endTime) => $"{dayCode}: {startTime} - {endTime}";

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, WcfShift shift)
            => RootLogBuilder.Create(LogActions.ShiftAdded, eventTime, employeeId, EventLogDataTypes.ShiftID, shift.Id, shift.Name);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, WcfShift shift)
            => RootLogBuilder.Create(LogActions.ShiftDeleted, eventTime, employeeId, EventLogDataTypes.ShiftID, shift.Id, shift.Name);

        /// <summary>
        /// The shift name labels the old and new times.
        /// </summary>
        public static WcfEventLog TimeChanged(DateTime? eventTime, int employeeId, WcfShift shift, int dayCodeWas, int startTimeWas, int endTimeWas)
            => RootLogBuilder.Create(LogActions.ShiftTimeChanged, eventTime, employeeId, EventLogDataTypes.ShiftID, shift.Id,
                EventLog.FormatDataFieldForChangeWithLabel(shift.Name, FormatTimes(dayCodeWas, startTimeWas, endTimeWas), FormatTimes(shift.DayCode, shift.StartTime, shift.EndTime)));
    }
}
