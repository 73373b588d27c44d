/*
 * Adds, updates or deletes one profile while guarding the protected default profiles. ManageUpdate
 * checks the name first: a profile with a protected name must match its generated default, and a
 * profile without one may not carry the protected bit. It then reads the stored profile into
 * mPreviousItem, which GetPreviousInfo and LogChanges use. A delete retires the profile,
 * optionally to a replacement, and clears its granting entries. The events returned by the delete
 * are kept in RecordedEvents.
 */
using Common;
using Database.ChangeLogging;
using Database.Constants;
using Database.Getters;
using Database.Update;
using Database.Validators;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ProfileUpdater : IDbUpdateManager
    {
        #region Members

        private readonly WcfProfile mUpdate;
        private WcfProfile mPreviousItem;
        private readonly bool mUseDbIdentity;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors | ConditionLocations.Updates | ConditionLocations.UpdateController | ConditionLocations.UpdateBuilder;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public ProfileUpdater(WcfProfile update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "ProfileUpdater";
        }

        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return ProfileChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfProfileValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // Names are compared without regard to letter case, so a protected name in any case
            // counts as protected.
            bool isProtectedProfile = ProfileDefaults.ProtectedNames.Any(pd => string.Equals(pd, mUpdate.Name, System.StringComparison.OrdinalIgnoreCase));
            if (isProtectedProfile)
            {
                // The creator with the same name builds a fresh default profile, and the update
                // must match it in full, or it is refused.
                WcfProfile expectedDefaultProfile = ProfileDefaults.ProtectedNameCreators.First(pnc => string.Equals(pnc.Name, mUpdate.Name, System.StringComparison.OrdinalIgnoreCase)).Generator();
                if (!expectedDefaultProfile.ProfilesMatch(mUpdate))
                {
                    throw new System.ArgumentException($"Cannot update protected profile {mUpdate.Name} to non-default values");
                }
            }
            else
            {
                // For a profile whose name is not protected, setting the protected bit is refused.
                if (mUpdate.Protected)
                {
                    throw new System.ArgumentException($"Cannot set protected bit for non protected profile {mUpdate.Protected}");
                }
            }
            // On the service the profile store is built from the whole LogInfo; otherwise from the
            // connection with the flag, which is false there.
            ProfileDb dbp = mUseDbIdentity ? new ProfileDb(logInfo) : new ProfileDb(logInfo.DbConnection, mUseDbIdentity);
            WcfProfileGetter wcfpGetter = new WcfProfileGetter(logInfo.DbConnection);

            //remove non-unique fields not assigned to matching id  - have to add this because in Sql (unlike Sqlite) we can set profile back to non-unique name during update without removing that non-unique name from profile it is already assigned to
            //could possibly make this unnecessary by changing the Unique constraint to a unique index but many places I've tried this it would be necessary to have deferred evaluation of the unique constraint
            if (!mUseDbIdentity)
            {
                dbp.ClearUniqueFieldsNotAssignedToId(mUpdate.Id, mUpdate.Name);
            }

            // The stored profile is read after the unique fields are cleared. It becomes the
            // previous item for logging and decides between add, delete and update below.
            mPreviousItem = wcfpGetter.GetByPrimaryKey(mUpdate.Id);

            // A stored profile whose stored name is protected must keep that name; only the letter
            // case may differ.
            if (mPreviousItem != null && ProfileDefaults.ProtectedNames.Any(pd => string.Equals(pd, mPreviousItem.Name, System.StringComparison.OrdinalIgnoreCase)))
            {
                // A stored profile with a protected name may be renamed only by letter case; any
                // other rename throws.
                if (!string.Equals(mUpdate.Name, mPreviousItem.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.ArgumentException("Attempt to change name on default profile " + mPreviousItem.Name);
                }
            }

            if (mPreviousItem == null)
            {
                if (mUpdate.Delete)
                {
                    // A delete of a missing profile throws only on the service; elsewhere it is
                    // ignored and nothing is written.
                    if (mUseDbIdentity)
                    {
                        throw new System.ArgumentException($"Cannot delete non-existing profile id {mUpdate.Id}");
                    }
                }
                else
                {
                   dbp.Add(mUpdate);
                }
            }
            else if (mUpdate.Delete)
            {
                // A stored ReplacementProfileId marks the profile as already deleted, so a second
                // delete throws.
                if (mPreviousItem.ReplacementProfileId != null)
                {
                    throw new System.ArgumentException($"Cannot delete already deleted profile id {mUpdate.Id}");
                }
                // Protected profiles cannot be deleted at all.
                if (mPreviousItem.Protected)
                {
                    throw new System.ArgumentException($"Cannot delete protected profile {mPreviousItem.Id} ({mPreviousItem.Name})");
                }
                // The replacement is looked up only when the update names one; otherwise null is
                // passed to the delete.
                WcfProfile wcfReplacement = mUpdate.ReplacementProfileId == null ? null : wcfpGetter.GetByPrimaryKey(mUpdate.ReplacementProfileId.Value);
                //remove the profile mater list entry for this profile
                new ProfilesGrantingDb(logInfo.DbConnection).RemoveAllProfilesGranting(mUpdate.Id);
                // The delete's events are kept so the caller can read them from RecordedEvents.
                RecordedEvents.AddRange(dbp.Delete(mUpdate, wcfReplacement));
            }
            else
            {
                // The profile exists and this is not a delete, so its stored row is overwritten.
                dbp.Update(mUpdate);
            }
        }

        #endregion
    }
}
