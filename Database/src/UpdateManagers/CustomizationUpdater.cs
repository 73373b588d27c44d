/*
 * Applies one customization change to the database and reports it for change logging. ManageUpdate
 * reads the stored customization by ID, then adds, updates or deletes it. When the change is not a
 * delete, it then either sets or clears one employee or location default (identity mode) or
 * replaces the full employee and location relationship lists. The row read there is kept in
 * mPreviousItem, which LogChanges and GetPreviousInfo use, so they describe the prior state only
 * once ManageUpdate has run. All database work goes through the connection carried by LogInfo.
 */
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;

namespace Database.UpdateManagers
{
    public class CustomizationUpdater : IDbUpdateManager
    {        
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceCustomizationUpdate;
        
        /// <summary>
        /// Get the list of recorded events.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();
        
        private readonly WcfCustomizationUpdate mUpdate;
        /// <summary>
        /// Stored customization as read at the start of ManageUpdate; it stays null before that
        /// call and when no row had this ID, and in either case GetPreviousInfo returns EmptyItem.
        /// </summary>
        private WcfCustomization mPreviousItem;
        
        /// <summary>
        /// Chooses the default-handling mode in ManageUpdate and is also passed to CustomizationDb
        /// and the validator: true sets or clears a single employee or location default, false
        /// replaces whole relationship lists.
        /// </summary>
        private readonly bool mUseDbIdentity;

        ///<summary>
        /// CustomizationUpdate Constructor
        ///</summary>
        public CustomizationUpdater(WcfCustomizationUpdate update, bool useDbIdentity = false)
        {
            mUpdate = update;
            mUseDbIdentity = useDbIdentity;
        }

        ///<summary>
        /// GetUpdateType: return the update class type name
        ///</summary>
        public string GetUpdateType()
        {
            return nameof(CustomizationUpdater);
        }

        /// <summary>
        /// Return information about the CustomizationUpdate for logging purposes
        /// </summary>
        public string GetUpdateInfo()
        {
            return mUpdate?.LogInfo() ?? ClassConstants.EmptyItem;
        }

        /// <summary>
        /// Return information about the Customization change for logging purposes
        /// </summary>
        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? ClassConstants.EmptyItem;
        }
        
        /// <summary>
        /// Log all pertinent changes from this Customization update.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // A null previous item reaches the logger both for a newly added customization and
            // when this runs before ManageUpdate.
            return CustomizationChangeLogger.LogChanges(mUpdate, mPreviousItem, logInfo);
        }

        /// <summary>
        /// Validate that this Customization update fits all data constraints
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfCustomizationUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mUseDbIdentity);
        }
        
        /// <summary>
        /// Updates the Customization tables and relationships for the data received
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var customizationUpdater = new CustomizationDb(logInfo.DbConnection, mUseDbIdentity);
            var customizationGetter = new WcfCustomizationGetter(logInfo.DbConnection);
            // Read before any write so the previous item reflects the row as it stood before this
            // update.
            mPreviousItem = customizationGetter.GetByPrimaryKey(mUpdate.Customization.ID);
            // A delete for an ID with no stored row falls into this branch and adds nothing. The
            // later default handling is still skipped because Delete is set.
            if (mPreviousItem == null)
            {
                //add
                if (!mUpdate.Delete)
                {
                    customizationUpdater.Add(mUpdate.Customization);
                }
            }
            else
            {
                if (mUpdate.Delete)
                {
                    // The delete path clears both relationship sets with a null list before
                    // removing the row, and never touches defaults.
                    customizationUpdater.UpdateEmployeeRelationships(mUpdate.Customization, null);
                    customizationUpdater.UpdateLocationRelationships(mUpdate.Customization, null);
                    customizationUpdater.Delete(mUpdate.Customization.ID);
                }
                else
                {
                    //update
                    customizationUpdater.Update(mUpdate.Customization);
                }
            }
            if (!mUpdate.Delete)
            {
                // In identity mode an employee ID takes precedence: when both IDs are set only the
                // employee default changes, and when neither is set no default or relationship
                // work happens.
                if (mUseDbIdentity)
                {
                    if (mUpdate.EmployeeId.HasValue)
                    {
                        var previousDefaultCustomization = customizationUpdater.GetEmployeeDefaultIdForType(mUpdate.EmployeeId.Value, mUpdate.Customization.CustomizationType);
                        // A different existing default of the same type gets a ForceScannerSignIn
                        // pending update for active devices, even when this update clears rather
                        // than sets. Example: stored default 7 and update ID 9 queue a pending
                        // update carrying 7, while a stored default of 9 or none queues nothing.
                        if (previousDefaultCustomization.HasValue && previousDefaultCustomization.Value != mUpdate.Customization.ID)
                        {
                            new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.ForceScannerSignIn, previousDefaultCustomization.Value, logInfo.LogTime));
                        }
                        if (mUpdate.IsSetDefault)
                        {
                            customizationUpdater.SetEmployeeDefault(mUpdate.Customization, mUpdate.EmployeeId.Value);
                        }
                        else
                        {
                            customizationUpdater.ClearEmployeeDefault(mUpdate.Customization, mUpdate.EmployeeId.Value);
                        }
                    }
                    else if (mUpdate.LocationId.HasValue)
                    {
                        var previousDefaultCustomization = customizationUpdater.GetLocationDefaultIdForType(mUpdate.LocationId.Value, mUpdate.Customization.CustomizationType);
                        // Same check for the location default: only a different stored default of
                        // this type queues the sign-in pending update.
                        if (previousDefaultCustomization.HasValue && previousDefaultCustomization.Value != mUpdate.Customization.ID)
                        {
                            new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.ForceScannerSignIn, previousDefaultCustomization.Value, logInfo.LogTime));
                        }
                        if (mUpdate.IsSetDefault)
                        {
                            customizationUpdater.SetLocationDefault(mUpdate.Customization, mUpdate.LocationId.Value);
                        }
                        else
                        {
                            customizationUpdater.ClearLocationDefault(mUpdate.Customization, mUpdate.LocationId.Value);
                        }
                    }
                }
                //update related tables
                else
                {
                    // Outside identity mode both lists from the update replace the stored
                    // relationships, whatever EmployeeId or LocationId hold.
                    customizationUpdater.UpdateEmployeeRelationships(mUpdate.Customization, mUpdate.EmployeeIds);
                    customizationUpdater.UpdateLocationRelationships(mUpdate.Customization, mUpdate.LocationIds);
                }
            }
        }
    }
}
