/*
 * Logs a shift as Added when it has no stored version, as Deleted when it is flagged for deletion,
 * and otherwise with one TimeChanged entry when the day code, start time or end time differs.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
   public static class ShiftChangeLogger
   {
      public static List<WcfEventLog> LogChanges(this WcfShift update, WcfShift old, LogInfo info)
      {
         var ret = new List<WcfEventLog>();

         if (old == null)
         {
            ret.Add(ShiftLogBuilder.Added(info.LogTime, info.EmployeeId, update));
            // After Added, old becomes a blank shift with the same id, so a new shift whose day or
            // times differ from the defaults also gets a TimeChanged entry.
            old = new WcfShift { Id = update.Id };
         }
         else if (update.Delete)
         {
            ret.Add(ShiftLogBuilder.Deleted(info.LogTime, info.EmployeeId, update));
            return ret;
         }

         if (update.DayCode != old.DayCode || update.StartTime != old.StartTime || update.EndTime != old.EndTime)
         {
            ret.Add(ShiftLogBuilder.TimeChanged(info.LogTime, info.EmployeeId, update, old.DayCode, old.StartTime, old.EndTime));
         }

         return ret;
      }
   }
}
