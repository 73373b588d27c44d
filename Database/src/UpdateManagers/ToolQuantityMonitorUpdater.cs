/*
 * Applies a batch of quantity-monitor rows, each keyed by a location and master tool pair, as
 * adds, updates or deletes. ManageUpdate records the prior row for every key that already exists,
 * and GetPreviousInfo and LogChanges read those records, so they show prior state only after
 * ManageUpdate has run. CreatePendingUpdates is separate: it queues one notice per row for the
 * nearest device above that row's location.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ToolQuantityMonitorUpdater : IDbUpdateManager
    {
        private WcfToolQuantityMonitor[] mUpdates;
        /// <summary>
        /// Holds pre-change copies only for keys that already existed; a row that is added, or a
        /// delete of an absent key, leaves nothing here.
        /// </summary>
        private readonly List<WcfToolQuantityMonitor> mPreviousItems = new List<WcfToolQuantityMonitor>();

        public ToolQuantityMonitorUpdater(WcfToolQuantityMonitor[] updates)
        {
            mUpdates = updates;
        }

        public ConditionLocations ConditionLocation => ConditionLocations.Db | ConditionLocations.CtlSide | ConditionLocations.CtlLocal;
        public List<WcfEventLog> RecordedEvents => new List<WcfEventLog>();

        public string GetPreviousInfo()
        {
            // Also returned before ManageUpdate runs, and when every key in the batch was new.
            if (mPreviousItems.Count == 0)
                return "(Empty)";
            var result = new StringBuilder();
            mPreviousItems.ForEach(i => result.AppendLine(i.LogInfo()));
            return result.ToString();
        }

        public string GetUpdateInfo()
        {
            var result = new StringBuilder();
            mUpdates.ToList().ForEach(i => result.AppendLine(i.LogInfo()));
            return result.ToString();
        }

        public string GetUpdateType()
        {
            return nameof(ToolQuantityMonitorUpdater);
        }

        public List<WcfEventLog> LogChanges(ChangeLogging.LogInfo logInfo)
        {
            // Caches the parent lookup per location. For example, three updates at location 7 cost
            // one LocationTreeDb query.
            var locationIdToCache = new Dictionary<int, int>();
            var list = new List<WcfEventLog>();
            foreach (var update in mUpdates)
            {
                if (!locationIdToCache.TryGetValue(update.LocationID, out var parentLocationId))
                {
                    parentLocationId = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(update.LocationID);
                    locationIdToCache.Add(update.LocationID, parentLocationId);
                }
                // Null when the key had no prior row, which the logger receives as-is.
                var previous = mPreviousItems.FirstOrDefault(i => i.LocationID == update.LocationID && i.MasterToolID == update.MasterToolID);
                list.AddRange(ToolQuantityMonitorLogger.LogChanges(update, previous, parentLocationId, logInfo));
            }
            return list;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var db = new ToolQuantityMonitorsDb(logInfo.DbConnection);

            foreach (var update in mUpdates)
            {
                var existing = db.GetByIds(update.LocationID, update.MasterToolID);
                // An existing row is either removed or overwritten, depending on the update's
                // IsDeleted flag.
                if (existing != null)
                {
                    mPreviousItems.Add(existing);
                    if (update.IsDeleted)
                        db.Delete(update);
                    else
                        db.Update(update);
                }
                else
                {
                    // A delete aimed at a key that does not exist is dropped silently.
                    if(!update.IsDeleted)
                        db.Add(update);
                }
            }
        }

        public void CreatePendingUpdates(LogInfo logInfo)
        {
            var pendDb = new PendingUpdateDb(logInfo.DbConnection);
            var locDb = new LocationTreeDb(logInfo.DbConnection);
            foreach (var update in mUpdates)
            {
                var parentLocID = locDb.GetDeviceAncestorId(update.LocationID);
                // A negative id means no device ancestor was found, so that row gets no pending
                // update.
                if(parentLocID < 0)
                    continue;
                // ToolId carries the master tool id and UpdateId carries the location id; all rows
                // share logInfo.LogTime as their timestamp.
                pendDb.UpdateForDevice(new WcfPendingUpdate
                {
                    UpdateType = PendingUpdateTypes.QtyMonitor,
                    TimeUpdated = logInfo.LogTime,
                    LocationId = parentLocID,
                    ToolId = update.MasterToolID,
                    UpdateId = update.LocationID
                });
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfToolQuantityMonitorValidator.Validate(mUpdates);
        }
    }
}
