/*
 * Applies one location template change. ManageUpdate loads the stored template into mPreviousItem,
 * and the stored state plus the Delete flag select add, update, delete or nothing. LogChanges and
 * GetPreviousInfo read mPreviousItem, so they mean something only after ManageUpdate has run.
 * Validation is skipped for deletes.
 */
using System;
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
    /// Adds, changes or deletes a location template. A deleted template is first taken off every
    /// location that uses it.
    /// </summary>
    public class LocationTemplateUpdater : IDbUpdateManager
    {
        private readonly WcfTemplateUpdate mUpdate;
        private readonly bool mIsServiceDb;
        /// <summary>
        /// Null until ManageUpdate runs, and null afterwards when the template was new or missing.
        /// </summary>
        private WcfTemplateUpdate mPreviousItem;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.TemplateUpdate;
        /// <summary>
        /// ManageUpdate adds no events here; clearing locations records nothing in this list.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public LocationTemplateUpdater(WcfTemplateUpdate update, bool isServiceDb)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
        }

        public string GetUpdateType()
        {
            return "LocationTemplateUpdater";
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
            return LocationTemplateChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        /// <summary>
        /// A delete needs no checks.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return mUpdate.Delete ? new List<ValidationError>() : WcfTemplateUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mIsServiceDb);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            // The Db object is built with the isServiceDb flag, and the LocationDb used on delete
            // gets the same flag.
            var templateDb = new LocationTemplateDb(logInfo.DbConnection, mIsServiceDb);
            mPreviousItem = templateDb.GetById(mUpdate.Id);
            if (mPreviousItem == null)
            {
                // Deleting a template that is not stored is an error on the service and ignored
                // elsewhere.
                if (mUpdate.Delete)
                {
                    if (mIsServiceDb)
                        throw new ArgumentException($"Cannot delete non-existing location template id {mUpdate.Id}");
                }
                else
                {
                    templateDb.Add(mUpdate);
                }
            }
            else if (mUpdate.Delete)
            {
                // The template is cleared from locations first, so that when the row is deleted no
                // location still names its Id.
                new LocationDb(logInfo.DbConnection, mIsServiceDb).ClearTemplateFromAllLocations(mUpdate.Id);
                templateDb.Delete(mUpdate.Id);
            }
            else
            {
                // A stored template with Delete unset is overwritten in full by the update.
                templateDb.Update(mUpdate);
            }
        }
    }
}
