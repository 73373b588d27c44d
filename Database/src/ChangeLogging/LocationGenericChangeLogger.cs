/*
 * Logs which generic-location type flags were switched on or off between the previous and new
 * state, one entry per flag, named by its string form.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database;
using ToolControlSystem.EventLog.DbChange;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class LocationGenericChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfLocationGeneric update, WcfLocationGeneric old, LogInfo info)
        {
            var logs = new List<WcfEventLog>();
            // With no previous record, old types count as None, so only added entries can appear.
            LocationGenericTypes oldTypes = old?.Types ?? LocationGenericTypes.None;
            LocationGenericTypesHelper.DoForAllActiveTypes(LocationGenericTypesHelper.TypesNotIn(update.Types, oldTypes), (flag) =>
                logs.Add(LocationGenericLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, flag.ToString()))
            );
            // The reverse difference, old minus new, gives the flags that are logged as
            // deactivated.
            LocationGenericTypesHelper.DoForAllActiveTypes(LocationGenericTypesHelper.TypesNotIn(oldTypes, update.Types), (flag) =>
                logs.Add(LocationGenericLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.Id, flag.ToString()))
            );

            return logs;
        }
    }
}
