/*
 * Turns user-defined field changes into event log entries, each stamped with the LogInfo time and
 * employee. The extension overload compares a field definition with its previous state. A new
 * field yields an Added entry, a delete with a prior state yields Deleted, and otherwise each
 * language name difference yields NameChanged. The array overload walks field values by position
 * against the target table's field definitions, which are read from the database when none are
 * passed. It emits a master tool or tool entry for each differing value. Both return a fresh list,
 * which may be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using Database.UserDefinedFields;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	// ReSharper disable once InconsistentNaming
	public static class UserDefinedFieldChangeLogger
	{
		public static List<WcfEventLog> LogChanges(this WcfUserDefinedField update, WcfUserDefinedField old, LogInfo info)
		{
			var eventLogs = new List<WcfEventLog>();
			// A delete request with no prior state falls through both branches and logs nothing.
			if (old == null && update.Delete == false)
			{
				if (update.NameText != null)
				{
					var addedNames = CustomTextChangeLogger.LogActiveStrings(update.NameText);
					eventLogs.Add(
						UserDefinedFieldLogBuilder.Added(
							info.LogTime,
							info.EmployeeId,
							update.TargetTable,
							addedNames.First().NewText));
					// With several active language names, every one of them, including the first
					// already used for Added, also gets a NameChanged entry.
					if (addedNames.Count > 1)
						foreach (var changeInfo in addedNames)
							eventLogs.Add(
								UserDefinedFieldLogBuilder.NameChanged(
									info.LogTime,
									info.EmployeeId,
									update.TargetTable,
									changeInfo.Language,
									changeInfo.OldText,
									changeInfo.NewText));
				}
			}

			if (update.Delete && old != null)
				eventLogs.Add(
					UserDefinedFieldLogBuilder.Deleted(
						info.LogTime,
						info.EmployeeId,
						update.TargetTable,
						old.NameText.ToString()));
			else if (old != null)
			{
				if (update.NameText != null)
					foreach (var changeInfo in CustomTextChangeLogger.LogChanges(update.NameText, old.NameText))
					{
						eventLogs.Add(
							UserDefinedFieldLogBuilder.NameChanged(
								info.LogTime,
								info.EmployeeId,
								update.TargetTable,
								changeInfo.Language,
								changeInfo.OldText,
								changeInfo.NewText));
					}
			}

			return eventLogs;
		}

		public static List<WcfEventLog> LogChanges(object[] udfUpdateValues, object[] udfOldValues, LogInfo info, UserDefinedFieldTargets targetTable, int objectId, int objectHomeLocationId, int objectParentLocationId, List<WcfUserDefinedField> userDefinedFieldInfo = null)
		{
			var eventLogs = new List<WcfEventLog>();
			if (udfUpdateValues != null)
			{
				if (userDefinedFieldInfo == null)
					userDefinedFieldInfo = new WcfUserDefinedFieldGetter(info.DbConnection).FilterByTargetTable(targetTable);

				// x indexes udfUpdateValues, udfOldValues and userDefinedFieldInfo together, so
				// the definitions must line up with the values and have at least as many entries,
				// or indexing throws.
				var x = 0;

				foreach (var udfUpdateValue in udfUpdateValues)
				{
					// When udfOldValues is null, every update value is compared against null and
					// logged whenever the check fails.
					var oldVal = udfOldValues?[x] ?? null;

					if (udfUpdateValue.EqualityCheck(oldVal, userDefinedFieldInfo[x].DataType) != true)
					{
						string oldValString, udfValString;
						// Short dates are logged in short-date form, and a value that is not a
						// DateTime becomes an empty string rather than its ToString text.
						if (userDefinedFieldInfo[x].DataType == UserDefinedFieldDataTypes.ShortDate)
						{
							oldValString = oldVal is DateTime dateTime ? dateTime.ToShortDateString() : string.Empty;
							udfValString = udfUpdateValue is DateTime dateTime1 ? dateTime1.ToShortDateString() : string.Empty;
						}
						else
						{
							oldValString = oldVal?.ToString();
							udfValString = udfUpdateValue?.ToString();
						}

						switch (targetTable)
						{
							case UserDefinedFieldTargets.MasterTool:
								eventLogs.Add(
									MasterToolLogBuilder.UserDefinedFieldChanged(
										info.LogTime,
										info.EmployeeId,
										objectId,
										userDefinedFieldInfo[x].NameText.ToString(),
										oldValString,
										udfValString));
								break;
							case UserDefinedFieldTargets.Tool:
								eventLogs.Add(
									ToolLogBuilder.UserDefinedFieldChanged(
										info.LogTime,
										info.EmployeeId,
										objectId,
										objectHomeLocationId,
										objectParentLocationId,
										userDefinedFieldInfo[x].NameText.ToString(),
										oldValString,
										udfValString));
								break;
							// Other target tables throw, but only once some value differs; with no
							// changes they return an empty list.
							default:
								throw new NotImplementedException(targetTable.ToString());
						}
					}

					x++;
				}
			}

			return eventLogs;
		}
	}
}
