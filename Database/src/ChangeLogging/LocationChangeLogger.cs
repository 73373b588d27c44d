/*
 * Compares a new and previous location record and emits location, tag, contact and template
 * event-log entries, each tagged with the parent location id the caller supplies. A missing
 * previous record is logged as an add plus the location type. It is then replaced with a baseline
 * of the same type, so the field checks that follow log any values the new location carries.
 * Contact and template changes open further database objects on info.DbConnection, to resolve the
 * contact's home location and the template display names.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Update;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class LocationChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfLocation update, WcfLocation old, int locationParentId, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
                logList.Add(LocationLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, locationParentId));
                logList.Add(LocationLogBuilder.LocationTypeSet(info.LogTime, info.EmployeeId, update.Id, locationParentId, update.LocationType));
                // The baseline is built with the new location's type and the same Id, so the type
                // is recorded only by the LocationTypeSet entry above.
                old = new WcfLocation(update.LocationType) {Id = update.Id, Deactivated = false};
            }

            if (update.Deactivated && !old.Deactivated)
            {
                logList.Add(LocationLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.Id, locationParentId));
            }

            if (!update.Deactivated && old.Deactivated)
            {
                logList.Add(LocationLogBuilder.Reactivated(info.LogTime, info.EmployeeId, update.Id, locationParentId));
            }

            if (update.Name != old.Name)
            {
                logList.Add(LocationLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name, update.Name, locationParentId));
            }
          
            if (update.CustomerId != old.CustomerId)
            {
                logList.Add(LocationLogBuilder.CustomIdChanged(info.LogTime, info.EmployeeId, update.Id, old.CustomerId, update.CustomerId, locationParentId));
            }

            if (update.Notes != old.Notes)
            {
                logList.Add(LocationLogBuilder.NotesChanged(info.LogTime, info.EmployeeId, update.Id, old.Notes, update.Notes, locationParentId));
            }

            if (update.Tag != old.Tag)
            {
				// Tags use IsNullOrEmpty, so a whitespace-only tag still counts as present. A
				// change is logged as deletion of the old tag and addition of the new one.
				if (!string.IsNullOrEmpty(old.Tag))
				{
					logList.Add(TagLogBuilder.LocationDeleted(info.LogTime, info.EmployeeId, update.Id, locationParentId, old.Tag));
				}

				if (!string.IsNullOrEmpty(update.Tag))
				{
					logList.Add(TagLogBuilder.LocationAdded(info.LogTime, info.EmployeeId, update.Id, locationParentId, update.Tag));
				}
			}

            // A contact replacement is logged as removal of the old contact and addition of the
            // new one. Each side opens its own EmployeeDb on the shared connection.
            if (old.ContactId != update.ContactId)
            {
	            if (old.ContactId != null)
	            {
		            // Looks up the former contact's home location. When GetById returns null, -1
		            // is logged as the home location id.
		            int homeLocationId = new EmployeeDb(info.DbConnection, true).GetById((int) old.ContactId)?.HomeLocationId ?? -1;
		            logList.Add(LocationContactLogBuilder.Deleted(info.LogTime, info.EmployeeId, (int) old.ContactId, homeLocationId, update.Id, locationParentId));
	            }
	            if (update.ContactId != null)
	            {
		            int homeLocationId = new EmployeeDb(info.DbConnection, true).GetById((int) update.ContactId)?.HomeLocationId ?? -1;
		            logList.Add(LocationContactLogBuilder.Added(info.LogTime, info.EmployeeId, (int) update.ContactId, homeLocationId, update.Id, locationParentId));
	            }
            }

            if (old.TemplateId != update.TemplateId)
            {
				LocationTemplateDb templateDb = new LocationTemplateDb(info.DbConnection, true);
				// A null template id skips the lookup and passes a null name to TemplateChanged.
				string oldTemplateName = old.TemplateId == null ? null : templateDb.GetTemplateNameDisplay((int)old.TemplateId).DisplayName;
				string newTemplateName = update.TemplateId == null ? null : templateDb.GetTemplateNameDisplay((int)update.TemplateId).DisplayName;
				logList.Add(LocationLogBuilder.TemplateChanged(info.LogTime, info.EmployeeId, update.Id, old.TemplateId, update.TemplateId, oldTemplateName, newTemplateName, locationParentId));
            }

            return logList;
        }
    }
}
