/*
 * Chooses between a releasing and a requesting tool-responsibility manager based on the update's
 * IsReleasing flag. The chosen manager is kept in a protected field so subclasses can reach its
 * concrete type. The condition location, service call and events are left to subclasses.
 */
using Database.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public abstract class AbstractToolResponsibilityGuiUpdater : AbstractGuiUpdater
    {
        protected AbstractToolResponsibilityUpdater mUpdateManager;
        protected WcfToolResponsibilityUpdate mUpdate;
        protected int mTargetDeviceLocationId;

        protected IUserDefinedFieldCacheProvider mUdfCache;
        protected readonly bool mCanValidateOnLocalDb;

        protected AbstractToolResponsibilityGuiUpdater(WcfToolResponsibilityUpdate update, int targetDeviceLocationId,
            IUserDefinedFieldCacheProvider udfCache, bool canValidateOnLocalDb)
        {
            mUpdate = update;
            mTargetDeviceLocationId = targetDeviceLocationId;
            mUdfCache = udfCache;
            mCanValidateOnLocalDb = canValidateOnLocalDb;
        }

        /// <summary>
        /// Each call builds a new manager and overwrites mUpdateManager. The field therefore tracks
        /// the instance the base class has cached, including after the rebuild that follows a
        /// service call.
        /// </summary>
        protected override IDbUpdateManager GetUpdater()
        {
            if (mUpdate.IsReleasing)
            {
                mUpdateManager = new ToolResponsibilityReleaser(mUpdate, mTargetDeviceLocationId, mUdfCache,
                    mCanValidateOnLocalDb);
            }
            else
            {
                mUpdateManager = new ToolResponsibilityRequester(mUpdate, mTargetDeviceLocationId, mUdfCache,
                    mCanValidateOnLocalDb);
            }

            return mUpdateManager;
        }
    }
}
