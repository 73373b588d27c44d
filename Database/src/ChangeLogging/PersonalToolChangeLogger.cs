/*
 * Produces change-log entries for a personal tool owned by an employee. A deletion yields one
 * Deleted entry built from the previous record. Otherwise a missing previous record means the tool
 * was added, and a present one is compared with update on owner and part number. Description and
 * Notes are compared in both cases, and the owner's home location, looked up once, goes into each
 * entry.
 */
using System.Collections.Generic;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class PersonalToolChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfPersonalTool update,
            bool isDeleting, WcfPersonalTool previous, LogInfo info)
        {
            var logs = new List<WcfEventLog>();

            // Deleting reads previous.OwnerId and previous.PartNumber, so previous must be
            // supplied; the tool id still comes from update.
            if (isDeleting)
            {
                logs.Add(PersonalToolLogBuilder.Deleted(info.LogTime, info.EmployeeId,
                    previous.OwnerId, GetHomeLocationId(previous.OwnerId, info), update.Id, previous.PartNumber));
            }
            else
            {
                var homeLocationId = GetHomeLocationId(update.OwnerId, info);

                if (previous == null) //record added
                {
                    logs.Add(PersonalToolLogBuilder.Added(info.LogTime, info.EmployeeId, update.OwnerId, homeLocationId,
                        update.Id, update.PartNumber));
                }
                else //record updated
                {
                    if (previous.OwnerId != update.OwnerId)
                    {
                        // Only the new owner is logged, and the home location is that of the new
                        // owner.
                        logs.Add(PersonalToolLogBuilder.OwnerChanged(info.LogTime, info.EmployeeId, update.OwnerId,
                            homeLocationId, update.Id));
                    }

                    if (previous.PartNumber != update.PartNumber)
                    {
                        logs.Add(PersonalToolLogBuilder.PartNumberChanged(info.LogTime, info.EmployeeId, update.OwnerId,
                            homeLocationId, update.Id, update.PartNumber, previous.PartNumber));
                    }
                }

                // When previous is null, previous?.Description is null, so a new tool with any
                // non-null description also gets a DescriptionChanged entry after Added; Notes
                // below work the same way.
                if (previous?.Description != update.Description)
                {
                    logs.Add(PersonalToolLogBuilder.DescriptionChanged(info.LogTime, info.EmployeeId, update.OwnerId,
                        homeLocationId, update.Id, update.Description, previous?.Description));
                }

                if (previous?.Notes != update.Notes)
                {
                    logs.Add(PersonalToolLogBuilder.NotesChanged(info.LogTime, info.EmployeeId, update.OwnerId,
                        homeLocationId, update.Id, update.Notes, previous?.Notes));
                }
            }

            return logs;
        }

        private static int GetHomeLocationId(int empId, LogInfo info)
        {
            // Loads the employee row only to read its home location id.
            return new EmployeeDb(info.DbConnection, true).GetById(empId).HomeLocationId;
        }
    }
}
