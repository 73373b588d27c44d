/*
 * Applies a batch of compartment changes, keyed by location and compartment number, to a service
 * database, a device database or neither, as chosen by the constructor. ManageUpdate looks up each
 * stored compartment, deletes, inserts or updates it, and records the stored rows in mPreviousItem
 * and the tool ids involved in AssociatedToolIds. A write that fails with a DbException is
 * repeated without a tool id, and the tool id is applied again after the whole batch. On the
 * service database, tools in process are adjusted when a compartment goes away; on the device
 * database, charging pending updates are queued.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class CompartmentUpdater : IDbUpdateManager
    {
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ChargerBox | ConditionLocations.DevicePage | ConditionLocations.Dispenser | ConditionLocations.EventLogs | ConditionLocations.ToolPage;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public List<int> AssociatedToolIds { get; } = new List<int>();
        private readonly bool mIsServiceDb;
        private readonly bool mIsDeviceDb;
        private readonly EventLogInfo mEventLogInfo;
        private readonly List<WcfCompartmentUpdate> mUpdate;
        private readonly List<WcfCompartment> mPreviousItem = new List<WcfCompartment>();
        private int? mPreviousLocation;
        private int? mLocationParentId;

        /// <summary>
        /// Caches the parent location for the last location id looked up, so a batch for a single
        /// location queries LocationTreeDb only once. A different location id refreshes the cache.
        /// A null lookup result makes .Value throw.
        /// </summary>
        private int GetLocationParentId(DbConnection dbConnection, WcfCompartment compartment)
        {
            if (mPreviousLocation != compartment.LocationID)
            {
                mLocationParentId = new LocationTreeDb(dbConnection).GetParentLocationLoggingForLocationId(compartment.LocationID);
                mPreviousLocation = compartment.LocationID;
            }
            return mLocationParentId.Value;
        }

        public CompartmentUpdater(List<WcfCompartmentUpdate> update, bool isServiceDb = false)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
            mIsDeviceDb = false;
        }

        public CompartmentUpdater(List<WcfCompartmentUpdate> update, EventLogInfo eventLogInfo)
        {
            mUpdate = update;
            mIsServiceDb = false;
            mIsDeviceDb = true;
            mEventLogInfo = eventLogInfo;
        }

        public string GetUpdateType()
        {
            return "CompartmentUpdater";
        }

        public string GetUpdateInfo()
        {
            if (mUpdate == null)
                return "(Empty)";

            return string.Join(";", mUpdate.Select(u => u.LogInfo()));
        }

        public string GetPreviousInfo()
        {
            if (mPreviousItem == null)
                return "(Empty)";
            return string.Join(";", mPreviousItem.Select(u => u.LogInfo()));
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            if (mIsServiceDb)
            {
                return new List<WcfEventLog>();
            }

            // Pairs each update with the stored row that ManageUpdate captured for the same
            // compartment number and location, or with null if the compartment was new. The
            // service database produces no events here.
            return
                mUpdate.SelectMany(update =>
                    CompartmentChangeLogger.LogChanges(update,
                        mPreviousItem.FirstOrDefault(item => item.CompartmentNumber == update.CompartmentNumber && item.LocationID == update.LocationID),
                        mEventLogInfo,
                        logInfo?.LogTime)).ToList();
        }

        public List<ValidationError> Validate(LogInfo logInfo)
            => WcfCompartmentUpdateValidator.Validate(mUpdate, logInfo?.DbConnection);

        public void ManageUpdate(LogInfo logInfo)
        {
            var dbUpdate = new CompartmentDb(logInfo.DbConnection, mIsServiceDb, mIsDeviceDb);
            var getter = new WcfCompartmentGetter(logInfo.DbConnection);
            ToolsInProcessDb tipDb = null;

            if (mIsServiceDb)
            {
                tipDb = new ToolsInProcessDb(logInfo.DbConnection);
                // A single delete request with ClearAllPreviousItems wipes every compartment at
                // the location and returns early. mPreviousItem and AssociatedToolIds then stay
                // empty.
                if (mUpdate.Count == 1 && mUpdate[0].ClearAllPreviousItems && mUpdate[0].IsDeleting)
                {
                    tipDb.UpdateForAbandonedOrChangedCompartmentEntireDevice(mUpdate[0].LocationID, GetLocationParentId(logInfo.DbConnection, mUpdate[0]));
                    dbUpdate.DeleteAllForLocation(mUpdate[0].LocationID);
                    return;
                }
            }
            
            var conflictingToolIdUpdates = new List<WcfCompartment>();
            // Starts with the new tool ids, and the loop then adds each stored row's old tool id,
            // so a tool moved out of a compartment is reported too. For example, compartment 3
            // going from tool 7 to tool 9 yields both 9 and 7.
            var associatedToolIds = mUpdate.Select(u => u.ToolID).ToList();
            foreach (var update in mUpdate)
            {
                var dbItem = getter.GetByDeviceLocationAndCompartmentNumber(update.LocationID, update.CompartmentNumber);
                if (dbItem != null)
                {
                    mPreviousItem.Add(dbItem);
                }

                associatedToolIds.Add(dbItem?.ToolID);
                
                // Runs the add or update. On a DbException it records the original update, writes
                // a clone with no tool id, and copies the clone's id back so the later pass
                // updates the row just written. A second failure here propagates.
                void us(WcfCompartmentUpdate u, Action<WcfCompartment> dbChange)
                {
                    try
                    {
                        dbChange(u);
                    }
                    catch (DbException dbExc)
                    {
                        Log.Write($"Probable ToolID conflict detected {dbExc.Message}: {u.LogInfo()}");
                        conflictingToolIdUpdates.Add(u);
                        var cloned = u.Clone();
                        cloned.ToolID = null;
                        dbChange(cloned);
                        u.ID = cloned.ID;
                    }
                }

                if (update.IsDeleting)
                {
                    if (dbItem == null)
                    {
                        Log.Write($"Ignoring request to delete non-existing item: {update.LogInfo()}");
                    }
                    else
                    {
                        // A mismatch is only logged; the row found by location and compartment
                        // number is the one that gets deleted.
                        if (dbItem.ID != update.ID)
                        {
                            Log.Write(Log.Type.Warning, $"Unexpected ID mismatch ... deleting existing: Existing={dbItem.ID}, Update={update.ID}");
                        }

                        if (mIsDeviceDb)
                        {
                            // On the device database, the compartment's event rows are removed
                            // before the compartment itself.
                            new CompartmentEventDb(logInfo.DbConnection).Delete(dbItem.ID);
                        }

                        dbUpdate.Delete(dbItem.ID);
                        if (mIsServiceDb)
                        {
                            tipDb.UpdateForAbandonedOrChangedCompartment(update.CompartmentNumber, update.LocationID, GetLocationParentId(logInfo.DbConnection, update));
                        }
                    }
                }
                else if (dbItem == null)
                {
                    if (mIsDeviceDb)
                    {
                        update.ID = getter.GetNextAvailableLocalId(); // only locally insert into the db ... central db uses its own identity column
                    }

                    us(update, dbUpdate.Add);
                }
                else
                {
                    // The stored id wins, so the update addresses the existing row.
                    if (dbItem.ID != update.ID)
                    {
                        Log.Write(Log.Type.Warning, $"Unexpected ID mismatch ... updating existing: Existing={dbItem.ID}, Update={update.ID}");
                        update.ID = dbItem.ID;
                    }

                    us(update, dbUpdate.Update);
                    // Tools in process are adjusted only when the type changes from one that
                    // supports them to one that does not.
                    if (mIsServiceDb && dbItem.Type.SupportsToolsInProcess() && !update.Type.SupportsToolsInProcess())
                    {
                        tipDb.UpdateForAbandonedOrChangedCompartment(update.CompartmentNumber, update.LocationID, GetLocationParentId(logInfo.DbConnection, update));
                    }
                }
            }

            // Applies the original tool ids again once every row of the batch has been written, by
            // which time later rows may have released them. A failure in this pass is not caught.
            conflictingToolIdUpdates.ForEach(update => dbUpdate.Update(update));

            // Drops null ids and removes duplicates. The property keeps accumulating if
            // ManageUpdate runs again.
            AssociatedToolIds.AddRange(associatedToolIds.Where(id => id.HasValue).Select(id => id.Value).Distinct());
            if (mIsDeviceDb)
            {
                // Builds one charging pending update per compartment in the batch, keyed by its
                // compartment number and by the device location from the event info.
                var chargingUpdates = mUpdate.Select(update => new WcfPendingUpdate(PendingUpdateTypes.Charging, update.CompartmentNumber, logInfo.LogTime)
                {
                    LocationId = mEventLogInfo.DeviceLocationId
                }).ToList();

                // we only want to store charging changes
                new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(chargingUpdates, logInfo.LogTime);
            }
        }
    }
}
