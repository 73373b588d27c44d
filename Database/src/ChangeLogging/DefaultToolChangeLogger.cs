using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	/// <summary>
	/// Builds event-log entries for a default tool setting keyed by part number.
	/// </summary>
	public static class DefaultToolChangeLogger
	{
		/// <summary>
		/// Determines logs associated with a new, updated or deleted WcfDefaultTool. Logs the change only if selected properties have changed.
		/// </summary>
		/// <param name="update">The new WcfDefaultTool.</param>
		/// <param name="old">The old WcfDefaultTool to compare to.</param>
		/// <param name="info"> Information about when and who initated the change.</param>
		/// <returns> Returns a list of WcfEventLogs associated with the new WcfDefaultTool</returns>
		public static List<WcfEventLog> LogChanges(this WcfDefaultTool update, WcfDefaultTool old, LogInfo info)
		{
			List<WcfEventLog> changeLogs = new List<WcfEventLog>();

			// New tools log nothing; only a change of the master default on an existing tool is
			// recorded.
			if (old != null)
			{
				if (old.MasterIdDefault != update.MasterIdDefault)
					changeLogs.Add(DefaultToolLogBuilder.MasterDefaultChanged(info.LogTime, info.EmployeeId, update.PartNumber, old.MasterIdDefault, update.MasterIdDefault));
			}
			return changeLogs;
		}
	}
}
