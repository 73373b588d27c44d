/*
 * Produces change-log entries for a permission profile. A null previous record means creation,
 * which logs Added plus one PermissionEnabled per allowed permission. Otherwise Delete logs either
 * a migration to a replacement profile or a plain deletion and stops there. For an update, the
 * name, the protected flag and each permission's Allowed value are compared with the previous
 * record.
 */
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ProfileChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfProfile update, WcfProfile old, LogInfo info)
        {
            var logs = new List<WcfEventLog>();

            if (old == null)
            {
                logs.Add(ProfileLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
                old = new WcfProfile {Id = update.Id, Name = update.Name};
                if (update.Permissions != null)
                {
                    foreach (var permission in update.Permissions)
                    {
                        // Only allowed permissions are logged on creation; disallowed ones add
                        // nothing.
                        if (permission.Allowed)
                        {
                            logs.Add(ProfileLogBuilder.PermissionEnabled(info.LogTime, info.EmployeeId, update.Id,
                                update.Name,
                                permission.Task));
                        }
                    }
                }
                return logs;
            }

            if (update.Delete)
            {
                // With a replacement id, the replacement profile is loaded so that its name goes
                // into the Migrated entry, and no Deleted entry is added.
                if (update.ReplacementProfileId.HasValue)
                {
                    var replacement = new WcfProfileGetter(info.DbConnection).GetByPrimaryKey(update.ReplacementProfileId.Value);
                    logs.Add(ProfileLogBuilder.Migrated(info.LogTime, info.EmployeeId, update.Id, update.ReplacementProfileId.Value, update.Name, replacement.Name));
                }
                else
                {
                    logs.Add(ProfileLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, old.Name));
                }
                return logs;
            }


            if (update.Name != old.Name)
            {
                logs.Add(ProfileLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name,
                    update.Name));
            }

            if (update.Protected != old.Protected)
            {
                // This entry carries no employee id, unlike every other entry in this method.
                logs.Add(ProfileLogBuilder.ProtectedBitCorrection(info.LogTime, update.Id, update.Name));
            }

            // changed permissions
            if (update.Permissions != null && old.Permissions != null)
            {
                // Permissions are compared only when both lists are present. Tasks are matched by
                // Task, and only tasks present in update are visited, so a task found only in old
                // is never logged.
                foreach (var permission in update.Permissions)
                {
                    var oldPermission = old.Permissions.FirstOrDefault(op => op.Task == permission.Task);
                    if (oldPermission.Allowed != permission.Allowed)
                    {
                        if (permission.Allowed)
                        {
                            logs.Add(ProfileLogBuilder.PermissionEnabled(info.LogTime, info.EmployeeId, update.Id,
                                update.Name,
                                permission.Task));
                        }
                        else
                        {
                            logs.Add(ProfileLogBuilder.PermissionDisabled(info.LogTime, info.EmployeeId, update.Id,
                                update.Name,
                                permission.Task));
                        }
                    }
                }
            }


            return logs;
        }
    }
}
