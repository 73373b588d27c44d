/*
 * Base for update managers that apply a WcfToolResponsibilityUpdate for one target device
 * location. It keeps the update, the location, a user-defined field cache and a flag for local
 * validation. Subclasses supply the affected tool IDs, the type name, logging and the update
 * itself, and may fill mPreviousItems and RecordedEvents. Validation calls the shared validator
 * only when the flag is set.
 */
using System.Collections.Generic;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Interfaces;
using Database.ChangeLogging;

namespace Database.UpdateManagers
{
    public abstract class AbstractToolResponsibilityUpdater : IDbUpdateManager
    {
        protected WcfToolResponsibilityUpdate mUpdate;
        protected int mTargetDeviceLocationId;
        protected readonly IUserDefinedFieldCacheProvider mUdfCache;
        protected readonly bool mPerformLocalDbValidation;
        /// <summary>
        /// Starts empty, so GetPreviousInfo reports "(Empty)" until a subclass adds the tools it
        /// replaced.
        /// </summary>
        protected List<WcfTool> mPreviousItems = new List<WcfTool>();

        public abstract ToolControlSystem.Enums.ConditionLocations ConditionLocation { get; }
        public List<ToolControlSystem.Wcf.WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        protected AbstractToolResponsibilityUpdater(WcfToolResponsibilityUpdate update, int targetDeviceLocationId, IUserDefinedFieldCacheProvider udfCache, bool canValidateOnLocalDb)
        {
            this.mUpdate = update;
            this.mTargetDeviceLocationId = targetDeviceLocationId;
            this.mUdfCache = udfCache;
            this.mPerformLocalDbValidation = canValidateOnLocalDb;
        }

        public abstract List<int> GetAffectedChildToolIds();
        public abstract string GetUpdateType();

        public string GetUpdateInfo()
        {
            if (mUpdate == null) return "(Empty)";

            return mUpdate.LogInfo();
        }
        public string GetPreviousInfo()
        {
            if (mPreviousItems.Count == 0) return "(Empty)";

            StringBuilder info = new StringBuilder();
            // One LogInfo line per previous tool, in list order.
            mPreviousItems.ForEach( (u) =>  info.AppendLine( u.LogInfo()));

            return info.ToString();
        }
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // When local validation is off the update is not checked here, and the empty list
            // reads as no errors.
            if (mPerformLocalDbValidation)
            {
                return Database.Validators.WcfToolResponsibilityUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mTargetDeviceLocationId, mUdfCache);
            }
            else
            {
                return new List<ToolControlSystem.ValidationError>();
            }
        }
        public abstract List<WcfEventLog> LogChanges(LogInfo logInfo);
        public abstract void ManageUpdate(LogInfo logInfo);
    }
}
