/*
 * Declares a database update unit: validate and apply it with LogInfo, describe its type, new and
 * previous state, log its changes, and expose recorded events.
 */
using System.Collections.Generic;
using Database.ChangeLogging;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
	public interface IDbUpdateManager
	{
		void ManageUpdate(LogInfo logInfo);
		ConditionLocations ConditionLocation { get; }
		string GetUpdateType();
		string GetUpdateInfo();
		string GetPreviousInfo();
		List<ValidationError> Validate(LogInfo logInfo);
		List<WcfEventLog> LogChanges(LogInfo logInfo);
		List<WcfEventLog> RecordedEvents { get; }
	}
}
