/*
 * Replaces the list of profiles that one profile grants. Validate reports no errors, so all the
 * checks are in ManageUpdate. The granted list must not be null, and the granting profile must
 * exist and must not have been replaced. Before the write, the current list is read into
 * mPreviousItem, so LogChanges can compare the old list with the new one.
 */
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ProfilesGrantingUpdater : IDbUpdateManager
    {
        #region Members

        private readonly WcfProfilesGrantingUpdate mUpdate;
        private WcfProfilesGrantingUpdate mPreviousItem;
        private readonly bool mUseDbIdentity;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors | ConditionLocations.Updates | ConditionLocations.UpdateController | ConditionLocations.UpdateBuilder;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public ProfilesGrantingUpdater(WcfProfilesGrantingUpdate update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "ProfilesGrantingUpdater";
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
            return ProfilesGrantingChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // There is nothing to validate ahead of time; the failures come as exceptions from
            // ManageUpdate.
            return new List<ValidationError>(0);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // A null list throws ArgumentNullException; an empty array passes this check and goes
            // to the write as is.
            if (mUpdate.ProfilesGranted == null) throw new ArgumentNullException(nameof(mUpdate.ProfilesGranted));
            ProfilesGrantingDb dbpg = new ProfilesGrantingDb(logInfo.DbConnection);

            WcfProfile wcfMaster = new WcfProfileGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ProfileId);
            if (wcfMaster == null)
            {
                throw new System.ArgumentException($"ProfileId {mUpdate.ProfileId} not found");
            }
            // A profile with a replacement counts as deleted, so its grants cannot be changed.
            if (wcfMaster.ReplacementProfileId != null)
            {
                throw new System.ArgumentException($"ProfileId {mUpdate.ProfileId} ({wcfMaster.Name}) has been replaced");
            }
            // The snapshot is taken before the write, and ToArray gives it its own array, so it
            // keeps the old list for LogChanges.
            mPreviousItem = new WcfProfilesGrantingUpdate { ProfileId = mUpdate.ProfileId, ProfilesGranted = dbpg.GetProfilesGrantingForId(mUpdate.ProfileId).ToArray() };
            // The whole list for this profile is written in one call, as a replacement and not as
            // additions.
            dbpg.UpdateProfilesGrantingForMaster(mUpdate.ProfileId, mUpdate.ProfilesGranted);
        }

        #endregion
    }
}
