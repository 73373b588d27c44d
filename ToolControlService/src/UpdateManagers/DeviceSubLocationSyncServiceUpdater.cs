/*
 * Applies a device's batch of sub-location records under one location, but first checks every
 * incoming tag and CustomerId against the database. If either check finds a clash, the clashing
 * entries are flagged on the incoming objects and the method returns without applying any entry.
 * Otherwise each entry gets its Id reset to -1, its ParentId rewired from device-local ids, and is
 * handed to its own LocationServiceUpdater in list order. The callbacks from each of those
 * updaters are collected into Callbacks. Validate returns an empty list, so the conflict checks
 * happen only inside ManageUpdate.
 */
using Common;
using Common.EventAggregator;
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class DeviceSubLocationSyncServiceUpdater : IServiceUpdateManager
    {
        /// <summary>
        /// The device payload; ManageUpdate writes conflict flags, Ids and ParentIds back into its
        /// SubLocations entries.
        /// </summary>
        private WcfDeviceSubLocationSyncInfo mUpdate;
        readonly IUserDefinedFieldCacheProvider mUdfCache;
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public DeviceSubLocationSyncServiceUpdater(WcfDeviceSubLocationSyncInfo update, IUserDefinedFieldCacheProvider udfCache)
        {
            mUdfCache = udfCache;
            mUpdate = update;
        }
		
		public bool AlwaysWriteLogs => true;

        public bool GeneratesDevicePendingUpdates => true;

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            var locGetter = new WcfLocationGetter(logInfo.DbConnection);
            var activeSublocations = locGetter.FilterByAncestorLocationIdOrderedByDescDepth(mUpdate.LocationId);
            Log.Write($"Found {activeSublocations.Count} active sub locations for location Id {mUpdate.LocationId}");
            //should do a serverside tag check, and abort out it conflits are found. if so, set conflict values??
            var conflictDetected = false;
            var tagdb = new TagDb(logInfo.DbConnection);
            // Only entries with a non-null tag are checked, and any existing tag row with the same
            // value counts as a conflict.
            foreach (var subLoc in mUpdate.SubLocations.Where(sl => sl.LocationUpdate.Location.Tag != null))
            {
                var existingTag = tagdb.GetByTag(subLoc.LocationUpdate.Location.Tag);
                if (existingTag != null)
                {
                    Log.Write(Log.Type.WARNING, $"Tag conflict detected for location id {subLoc.LocationUpdate.Location.Id} tag {subLoc.LocationUpdate.Location.Tag}");
                    conflictDetected = true;
                    // The flag is set on the incoming entry itself, so the payload records which
                    // entries clashed.
                    subLoc.TagConflict = true;
                }
            }

            // now check for $CustomerId conflicts
            var customerIdConflictDetected = false;
            // Same pattern for CustomerId: any existing location already holding that value makes
            // the entry conflict.
            foreach (var subLoc in mUpdate.SubLocations.Where(sl => sl.LocationUpdate.Location.CustomerId != null))
            {
                var existingLocation = locGetter.GetByCustomerId(subLoc.LocationUpdate.Location.CustomerId);
                if (existingLocation != null)
                {
                    Log.Write(Log.Type.WARNING, $"$CustomerId conflict detected for location id {subLoc.LocationUpdate.Location.Id} cId {subLoc.LocationUpdate.Location.CustomerId} already in use by {existingLocation.DisplayName}");
                    customerIdConflictDetected = true;
                    subLoc.CustomerIdConflict = true;
                }
            }

            // Both loops run to the end before this check, so every clashing entry is flagged, not
            // only the first; on return Callbacks stays empty.
            if (conflictDetected || customerIdConflictDetected)
                return;

            foreach (var subLocation in mUpdate.SubLocations)
            {
                var subLocUpdate = subLocation.LocationUpdate;
                subLocUpdate.Location.Id = -1;
                // Device-local ids link child to parent. If no entry matches LocalParentId,
                // ParentId is left as sent. The parent's Location.Id is read after that parent
                // went through its own updater only if it appears earlier in the list, so the code
                // depends on parents preceding their children.
                var parent = mUpdate.SubLocations.FirstOrDefault(sl => sl.LocalLocationId == subLocation.LocalParentId);
                if (parent != null)
                {
                    subLocation.LocationUpdate.ParentId = parent.LocationUpdate.Location.Id;
                }
                var locUpdate = new LocationServiceUpdater(subLocUpdate, mUdfCache);
                locUpdate.ManageUpdate(logInfo);
                // Each nested updater's callbacks are appended in processing order.
                Callbacks.AddRange(locUpdate.Callbacks);
            }
        }

        public string GetUpdateType() { return "DeviceSubLocationSyncServiceUpdater"; }
        public string GetUpdateInfo() { return string.Empty; }
        public string GetPreviousInfo() { return string.Empty; }

        /// <summary>
        /// No pre-validation; tag and CustomerId conflicts are found in ManageUpdate instead.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo) { return new List<ValidationError>(0); }
    }
}
