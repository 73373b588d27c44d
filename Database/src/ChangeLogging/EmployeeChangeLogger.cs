/*
 * Compares an incoming employee record against its previous stored state and turns each differing
 * field into event-log entries, using the employee, badge and shift log builders. The caller
 * passes both records and a LogInfo that carries the acting employee, the timestamp and a
 * connection. The connection is only used when the shift differs, to look up shift names. Checks
 * run in a fixed order and append to one list, which comes back empty when nothing differs.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Getters;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;

namespace Database.ChangeLogging
{
    public static class EmployeeChangeLogger
    {
        /// <summary>
        /// Extension method on the new state. old is null for a newly created employee, and every
        /// entry is stamped with info.LogTime and info.EmployeeId as the acting employee.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfEmployee update, WcfEmployee old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
                logList.Add(EmployeeLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
                logList.Add(EmployeeLogBuilder.HomeLocationAdded(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
                // Replaces the missing old record with a baseline that has the same Id and home
                // location and an active flag, so the checks below still run. Add and initial home
                // location are logged once above and not again below. Any field the new employee
                // carries that differs from the baseline's unset value is logged as a change.
                old = new WcfEmployee{Id = update.Id, Deactivated = false, HomeLocationId = update.HomeLocationId};
            }

            if (update.Deactivated && !old.Deactivated)
            {
                logList.Add(EmployeeLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (!update.Deactivated && old.Deactivated)
            {
                logList.Add(EmployeeLogBuilder.Reactivated(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (update.DisplayName != old.DisplayName)
            {
                logList.Add(EmployeeLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.DisplayName, update.DisplayName));
            }

            if (update.Language != old.Language)
            {
                // A null language on either side is logged as the localized device-default text
                // instead of an empty value.
                logList.Add(EmployeeLogBuilder.LanguageChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.Language?.ToString() ?? GUIStrings.DeviceDefault, update.Language?.ToString() ?? GUIStrings.DeviceDefault));
            }

            if (update.ImageUpdated != old.ImageUpdated)
            {
                logList.Add(EmployeeLogBuilder.ImageUpdatedChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            // A home-location move is logged as removal from the old location followed by addition
            // to the new one, each tagged with its own location id.
            if (update.HomeLocationId != old.HomeLocationId)
            {
                logList.Add(EmployeeLogBuilder.HomeLocationRemoved(info.LogTime, info.EmployeeId, update.Id, old.HomeLocationId));
                logList.Add(EmployeeLogBuilder.HomeLocationAdded(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (update.Carrier != old.Carrier)
            {
                // Carrier here and cell phone below are logged without their old or new values,
                // unlike name, email, custom id and user name.
                logList.Add(EmployeeLogBuilder.CarrierChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }


            if (update.Email != old.Email)
            {
                logList.Add(EmployeeLogBuilder.EmailChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.Email, update.Email));
            }
            

            if (update.CellPhone != old.CellPhone)
            {
                logList.Add(EmployeeLogBuilder.CellPhoneChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (update.CustomerId != old.CustomerId)
            {
                logList.Add(EmployeeLogBuilder.CustomIdChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.CustomerId, update.CustomerId));
            }

            if (update.UserName != old.UserName)
            {
                logList.Add(EmployeeLogBuilder.UsernameChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.UserName, update.UserName));
            }
            
            if (update.ShiftId != old.ShiftId)
            {
                // Shift names are read through WcfShiftGetter on info.DbConnection. A null shift
                // id skips the lookup, and a null id or a missing shift falls back to the event
                // log's empty symbol as the name.
                var shiftDb = new WcfShiftGetter(info.DbConnection);
                var fromEntry = old.ShiftId == null ? null : shiftDb.GetByPrimaryKey((int) old.ShiftId);
                var toEntry = update.ShiftId == null ? null : shiftDb.GetByPrimaryKey((int) update.ShiftId);
                logList.Add(EmployeeLogBuilder.ShiftChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.ShiftId, update.ShiftId, fromEntry?.Name ?? ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL, toEntry?.Name ?? ToolControlSystem.EventLog.EventLog.EMPTY_SYMBOL));
            }


            if (update.Badge != old.Badge)
            {
				// A badge change is logged as deletion of the old badge plus addition of the new
				// one. Blank or whitespace-only values count as no badge, so going from null to "
				// " logs nothing even though the values differ.
				if (!string.IsNullOrWhiteSpace(old.Badge))
				{
					logList.Add(BadgeLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.Badge));
				}

	            if (!string.IsNullOrWhiteSpace(update.Badge))
				{
					logList.Add(BadgeLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, update.Badge));
				}
			}

			// When a temporary badge existed, it is logged as deleted if it was removed or its
			// badge value changed.
			if (old.TemporaryBadge != null)
            {
	            if (update.TemporaryBadge == null || update.TemporaryBadge.Badge != old.TemporaryBadge.Badge)
	            {
		            logList.Add(BadgeLogBuilder.TemporaryDeleted(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.TemporaryBadge.Badge));
	            }

	            if (update.TemporaryBadge != null)
				{
					// This runs even when the badge value changed. So a replacement with a
					// different end time yields TemporaryDeleted, TemporaryAccessTimeChanged and
					// the TemporaryAdded below.
					if (update.TemporaryBadge.EndTime != old.TemporaryBadge.EndTime)
					{
						logList.Add(BadgeLogBuilder.TemporaryAccessTimeChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.TemporaryBadge.EndTime, update.TemporaryBadge.EndTime));
					}
				}
			}

			// Logs the new temporary badge with its end time when none existed before or its badge
			// value differs.
			if (update.TemporaryBadge != null && (old.TemporaryBadge == null || update.TemporaryBadge.Badge != old.TemporaryBadge.Badge))
			{
				logList.Add(BadgeLogBuilder.TemporaryAdded(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, update.TemporaryBadge.Badge, update.TemporaryBadge.EndTime));
			}

			return logList;
        }
    }
}
