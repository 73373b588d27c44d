/*
 * Compares a customization update with its stored version and returns added, deleted, name-changed
 * or data-changed event entries, taking the ID and name from the update.
 */
using System.Collections.Generic;
using LocalizedText = ToolControlSystem.LocalizedText;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	public static class CustomizationChangeLogger
	{
		public static List<WcfEventLog> LogChanges(this WcfCustomizationUpdate update, WcfCustomization old, LogInfo info)
		{
			List<WcfEventLog> logs = new List<WcfEventLog>();
			// Add and delete are exclusive, but a delete is logged even when no old customization
			// exists.
			if (old == null && !update.Delete)
				logs.Add(CustomizationLogBuilder.Added(info.LogTime, info.EmployeeId, update.Customization.ID, update.Customization.Name));
			if (update.Delete)
				logs.Add(CustomizationLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Customization.ID, update.Customization.Name));
			else if (old != null)
			{
				if (old.Name != update.Customization.Name)
					logs.Add(CustomizationLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Customization.ID, LocalizedText.GUIStrings.Name, old.Name, update.Customization.Name));
				// The data entry records only that the serialized data differed, not the old or
				// new content.
				if (old.SerializedData != update.Customization.SerializedData)
					logs.Add(CustomizationLogBuilder.DataChanged(info.LogTime, info.EmployeeId, update.Customization.ID, update.Customization.Name));
			}

			return logs;
		}
	}
}
