using System;
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	/// <summary>
	/// Builds event-log entries for an employee being given access, losing it, or changing
	/// password.
	/// </summary>
	public static class EmployeeAccessChangeLogger
	{
		/// <summary>
		/// Determines logs associated with a new, updated or deleted WcfEmployeeAccess. Logs the change only if selected properties have changed.
		/// </summary>
		/// <param name="update"> The new WcfEmployeeAccess.</param>
		/// <param name="old"> The old WcfEmployeeAccess that coresponds to the new one.</param>
		/// <param name="info">Information about when and who initated the change.</param>
		/// <returns> Returns a list of WcfEventLogs associated with the new WcfEmployeeAccess</returns>
		public static List<WcfEventLog> LogChanges(this WcfEmployeeAccess update, WcfEmployeeAccess old, Int32 employeeHomeLocationId, LogInfo info)
		{
			List<WcfEventLog> logs = new List<WcfEventLog>();
			// Deleting access that was never stored logs nothing.
			if (old == null)
			{
				if (update.Delete)
					return logs;
				logs.Add(EmployeeAccessLogBuilder.Added(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));
				// A new access logs only the added entry; the blank old record is not compared
				// further, so no password change is logged with it.
				old = new WcfEmployeeAccess { EmployeeId = update.EmployeeId };
			}
			else if (update.Delete)
				logs.Add(EmployeeAccessLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));
			else if (update.PwHash != old.PwHash || update.PwSalt != old.PwSalt)
				logs.Add(EmployeeAccessLogBuilder.PasswordChanged(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));

			return logs;
		}
	}
}
