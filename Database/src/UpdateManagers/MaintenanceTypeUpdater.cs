/*
 * Applies one maintenance type change to the database. ManageUpdate reads the stored row with the
 * same Id and then adds, deletes or updates it. It keeps that row in mPreviousItem, which
 * LogChanges and GetPreviousInfo compare with the update. Before ManageUpdate runs, they see no
 * previous item.
 */
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Extensions;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class MaintenanceTypeUpdater : IDbUpdateManager
    {
        WcfMaintenanceType mUpdate;
        WcfMaintenanceType mPreviousItem;
        /// <summary>
        /// Passed to both the validator and MaintenanceTypeDb; it also decides whether deleting a
        /// missing row is an error.
        /// </summary>
        bool mUseDbIdentity;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.MaintenanceType;

        List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        public MaintenanceTypeUpdater(WcfMaintenanceType update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        public string GetUpdateType()
        {
            return "MaintenanceTypeUpdater";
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
            return MaintenanceTypeChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        public List<WcfEventLog> RecordedEvents { get => mRecordedEvents; }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfMaintenanceTypeValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            MaintenanceTypeDb dbUpdate = new MaintenanceTypeDb(logInfo.DbConnection, mUseDbIdentity);
            // Both null getter arguments leave the lookup to the primary key alone; a null result
            // means the Id is not stored yet.
            mPreviousItem = new WcfMaintenanceTypeGetter(logInfo.DbConnection, null, null).GetByPrimaryKey(mUpdate.Id);
            if (mPreviousItem == null)
            //no maintenance type with this id exists, so add if not deleting
            {
                if (mUpdate.Delete)
                {
                    // When mUseDbIdentity is false, deleting a missing row is a silent no-op.
                    if (mUseDbIdentity) //can't delete new item
                        throw new ArgumentException(string.Format("Cannot delete non-existing maintenance type id {0}", mUpdate.Id));
                }
                else
                {
                    // A new type needs at least one active custom text string, so a non-null
                    // CustomText whose LogActiveStrings result is empty is still rejected.
                    if (mUpdate.CustomText == null || CustomTextChangeLogger.LogActiveStrings(mUpdate.CustomText).Count == 0)
                        throw new ArgumentException("No custom text was defined for new maintenance type");
                    dbUpdate.Add(mUpdate);
                }
            }
            //item exists and we want to update or delete
            else if (mUpdate.Delete)
                dbUpdate.Delete(mUpdate);
            else
            {
                // For an existing type, CustomText may be left null to keep the stored text; a
                // non-null value must equal it, since the name cannot change.
                if (mUpdate.CustomText != null && !mUpdate.CustomText.TextEqual(mPreviousItem.CustomText))
                    throw new ArgumentException(string.Format("Cannot change name for maintenance type id {0}", mUpdate.Id));
                dbUpdate.Update(mUpdate);
            }
        }
    }
}
