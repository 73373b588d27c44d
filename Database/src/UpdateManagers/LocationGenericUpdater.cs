/*
 * Adds or updates one generic location, choosing between the two by whether the Id is already
 * stored. ManageUpdate records the stored item in mPreviousItem, and GetPreviousInfo and
 * LogChanges compare against it. They should therefore run after ManageUpdate. Because there is no
 * delete path, Validate checks every update.
 */
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Adds or changes a generic location. Generics are never deleted; the Deactivated type flag
    /// retires one.
    /// </summary>
    public class LocationGenericUpdater : IDbUpdateManager
    {
        private readonly WcfLocationGeneric mUpdate;
        private readonly bool mIsServiceDb;
        /// <summary>
        /// Null until ManageUpdate runs, and also null when the update was an add.
        /// </summary>
        private WcfLocationGeneric mPreviousItem;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.LocationGenericUpdate;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public LocationGenericUpdater(WcfLocationGeneric update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "LocationGenericUpdater";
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
            return LocationGenericChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfLocationGenericValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // The same Db object does both the lookup and the write, with the isServiceDb flag
            // passed through.
            var genericDb = new LocationGenericDb(logInfo.DbConnection, mIsServiceDb);
            // An Id that is not found means a new generic, so an update can never fail on a
            // missing row.
            mPreviousItem = genericDb.GetById(mUpdate.Id);
            if (mPreviousItem == null)
                genericDb.Add(mUpdate);
            else
                genericDb.Update(mUpdate);
        }
    }
}
