/*
 * Logs which target profiles a profile may grant, by diffing the new and previous grant lists on
 * TargetProfileId. A target found only in the new list yields ProfileGrantingEnabled, one found
 * only in the old list yields ProfileGrantingDisabled, and targets in both lists add nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Database.Getters;
using Database.Update;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ProfilesGrantingChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfProfilesGrantingUpdate update,
            WcfProfilesGrantingUpdate old, LogInfo info)
        {
            var logs = new List<WcfEventLog>();
            var pdb = new ProfileDb(info);
            var profileGetter = new WcfProfileGetter(info.DbConnection);
            // The granting profile's name is read once, while each logged target's name costs a
            // separate lookup.
            var parentProfileName = profileGetter.GetByPrimaryKey(update.ProfileId).Name;
            foreach (var newPg in update.ProfilesGranted)
            {
                var oldPg = old.ProfilesGranted.FirstOrDefault(pg => pg.TargetProfileId == newPg.TargetProfileId);
                if (oldPg == null)
                {
                    logs.Add(ProfileLogBuilder.ProfileGrantingEnabled(info.LogTime, info.EmployeeId,
                        update.ProfileId, newPg.TargetProfileId,
                        parentProfileName, profileGetter.GetByPrimaryKey(newPg.TargetProfileId).Name));
                }
            }

            // old is dereferenced without a null check, so a previous grant list must always be
            // passed in.
            foreach (var oldPg in old.ProfilesGranted)
            {
                var newPg = update.ProfilesGranted.FirstOrDefault(pg => pg.TargetProfileId == oldPg.TargetProfileId);
                if (newPg == null)
                {
                    logs.Add(ProfileLogBuilder.ProfileGrantingDisabled(info.LogTime, info.EmployeeId,
                        update.ProfileId, oldPg.TargetProfileId,
                        parentProfileName, profileGetter.GetByPrimaryKey(oldPg.TargetProfileId).Name));
                }
            }

            return logs;
        }
    }
}
