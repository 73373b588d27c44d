/*
 * Applies one WcfLocationUpdate to either the service database or a local one (mIsServiceDb), and
 * can also run on a device (mIsDevice). ManageUpdate must run before LogChanges. During the update
 * it captures the previous location and configuration, collects tool and favorites logs, and may
 * create a quantity monitor updater; LogChanges later turns all of these into change events. A new
 * location is inserted together with a self relation in the location tree. Deactivating an
 * existing location cascades into cleanup of its configuration, profiles, notifications, device
 * tools, favorites, tree children and quantity monitors. After that, parent moves, contact,
 * configuration, profiles, audit types, monitors and favorites are applied from the update's
 * fields; service runs also write event logs and pending updates for active devices.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// One instance handles exactly one update. ManageUpdate fills the previous state and log
    /// lists, and LogChanges reads them, so the instance is not meant to be reused for another
    /// update.
    /// </summary>
    public class LocationUpdater : IDbUpdateManager
    {
        /// <summary>
        /// ManageUpdate rewrites several fields of this update during deactivation (Configuration,
        /// profiles, audit types, favorites, monitors). The generic steps later in the method then
        /// perform the matching cleanup.
        /// </summary>
        private readonly WcfLocationUpdate mUpdate;

        /// <summary>
        /// Stays null until ManageUpdate reads the stored location, and remains null for a new
        /// location. LogChanges passes it to LocationChangeLogger as the before-state.
        /// </summary>
        private WcfLocation mPreviousItem;
        /// <summary>
        /// Read only when the update carries a Configuration, including the delete configuration
        /// created during deactivation.
        /// </summary>
        private WcfConfig mPreviousConfig;
        private readonly bool mIsServiceDb;
        private readonly bool mIsDevice;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        /// <summary>
        /// Created only on the service database when the update has tool quantity monitors.
        /// LogChanges skips it when it is null.
        /// </summary>
        private ToolQuantityMonitorUpdater mQtyMonitorUpdater;
        /// <summary>
        /// Holds the tool events built during ManageUpdate (pocket clearing and deactivation).
        /// LogChanges appends them, and UpdatedToolIds reads IDs from them.
        /// </summary>
        private readonly List<WcfEventLog> mModifiedToolLogs = new List<WcfEventLog>();
        /// <summary>
        /// Holds the favorites events built during ManageUpdate. On the service database these are
        /// deletions of favorites that pointed at a deactivated location, plus favorites list
        /// diffs.
        /// </summary>
        private readonly List<WcfEventLog> mModifiedLocationFavoritesLogs = new List<WcfEventLog>();

        /// <summary>
        /// Caches the parent logging location for this location. It is filled on first use by
        /// GetLocationParentId.
        /// </summary>
        private int? mLocationParentId;

        /// <summary>
        /// Events that ManageUpdate has already written to the event log, or that Db helper methods
        /// returned. They are kept apart from the list LogChanges builds.
        /// </summary>
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        /// <summary>
        /// Looks up the parent only once per instance and reuses the first result. A value read
        /// during deactivation, before any parent move later in ManageUpdate, is the same value
        /// LogChanges uses afterwards.
        /// </summary>
        private int GetLocationParentId(DbConnection dbConnection)
        {
            if (!mLocationParentId.HasValue) {
                mLocationParentId = new LocationTreeDb(dbConnection).GetParentLocationLoggingForLocationId(mUpdate.Location.Id);
            }
            return mLocationParentId.Value;
        }

        /// <summary>
        /// Duplicate tool IDs collapse. For example, logs for tools 5, 5 and 7 yield [5, 7]. A tool
        /// that had its pocket cleared and was also deactivated appears once.
        /// </summary>
        public List<int> UpdatedToolIds => mModifiedToolLogs.Select(t => t.ID).Distinct().ToList();
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.LocationMigration;

        public LocationUpdater(WcfLocationUpdate update, bool isServiceDb, IUserDefinedFieldCacheProvider udfCache, bool isDevice = false)
        {
            mUpdate = update;
            mIsServiceDb = isServiceDb;
            mIsDevice = isDevice;
            mUdfCache = udfCache;
        }

        public string GetUpdateType()
        {
            return "LocationUpdater";
        }

        public string GetUpdateInfo()
        {
            // Returns "(Empty)" both when there is no update and when LogInfo returns null.
            return mUpdate?.LogInfo() ?? "(Empty)";
        }

        public string GetPreviousInfo()
        {
            // Returns "(Empty)" before ManageUpdate has run and for a newly added location.
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        /// <summary>
        /// Builds the list in a fixed order: location diff, configuration diff (only when a
        /// Configuration exists), tool logs, quantity monitor logs, then favorites logs. It relies
        /// on fields set by ManageUpdate, so it must be called afterwards.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var parentId = GetLocationParentId(logInfo.DbConnection);
            var changes = LocationChangeLogger.LogChanges(mUpdate.Location, mPreviousItem, parentId, logInfo);
            if (mUpdate.Configuration != null) {
                // During deactivation, Configuration has been replaced by a delete configuration,
                // so the diff here is taken against the configuration that was stored before it
                // was deleted.
                changes.AddRange(ConfigChangeLogger.LogChanges(mUpdate.Configuration, mPreviousConfig, logInfo, mUpdate.Location.Id, parentId));
            }
            changes.AddRange(mModifiedToolLogs);
            if (mQtyMonitorUpdater != null) {
                changes.AddRange(mQtyMonitorUpdater.LogChanges(logInfo));
            }
            changes.AddRange(mModifiedLocationFavoritesLogs);
            return changes;
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // Depends only on the update and the connection, so it can run before ManageUpdate.
            return WcfLocationUpdateValidator.Validate(mUpdate, logInfo.DbConnection);
        }

        /// <summary>
        /// Reads previous state, adds or updates the location, and on the transition to deactivated
        /// runs the cascading cleanup. It then applies the parent, contact, configuration, profile,
        /// audit type, monitor and favorites parts. Several later steps are driven by fields that
        /// the deactivation branch rewrites on mUpdate.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            var locDb = new LocationDb(logInfo.DbConnection, mIsServiceDb);
            var locGetter = new WcfLocationGetter(logInfo.DbConnection);
            var locTreeDb = new LocationTreeDb(logInfo.DbConnection);

            // Remove tag / name / id from another location if they are being used
            if (!mIsServiceDb) {
                // Runs on local databases only. Clearing conflicting tag and unique values on
                // other locations before the add or update keeps this location's values from
                // colliding with existing rows.
                if (mUpdate.Location.Tag != null) {
                    locDb.ClearTagNotAssignedToLocation(mUpdate.Location.Id, mUpdate.Location.Tag);
                }
                locDb.ClearUniqueFieldsNotAssignedToId(mUpdate.Location.Id, mUpdate.Location.CustomerId);
            }

            // Read after the clearing step but before any write to this location, so it reflects
            // the stored state that the rest of the method compares against.
            mPreviousItem = locGetter.GetByPrimaryKey(mUpdate.Location.Id);

            // A new location's Deactivated flag is not examined. The configuration's LocationId is
            // aligned with the new location, and the location gets a self relation in the tree.
            if (mPreviousItem == null) {
                locDb.Add(mUpdate.Location);
                if (mUpdate.Configuration != null) {
                    mUpdate.Configuration.LocationId = mUpdate.Location.Id;
                }
                locTreeDb.AddSelfRelation(mUpdate.Location.Id);
            } else {
                // The cleanup below runs only on the change from active to deactivated. Re-sending
                // an already deactivated location skips it, but the tool deactivation flag further
                // down is still honoured.
                if (mUpdate.Location.Deactivated) {
                    if (!mPreviousItem.Deactivated) {
                        // A delete configuration makes the configuration step delete the stored
                        // row. The empty lists must stay non-null so the profile and audit type
                        // steps run and replace the existing assignments with none.
                        mUpdate.Configuration = new WcfConfig
                        {
                            LocationId = mUpdate.Location.Id,
                            Delete = true
                        };
                        mUpdate.EmployeeProfiles = new List<WcfProfileRelation>(0);
                        mUpdate.GroupProfiles = new List<WcfProfileRelation>(0);
                        mUpdate.AuditTypeIds = new List<int>(0);
                        // Writes a contact relation with Id2 of -1 only when a contact was set.
                        // ContactId is then cleared on the update, so the later locDb.Update
                        // stores the location without a contact.
                        if (mPreviousItem.ContactId != null) {
                            new LocationsContactsDb(logInfo.DbConnection).Add(new WcfIdRelation { Id1 = mUpdate.Location.Id, Id2 = -1 });
                        }

                        mUpdate.Location.ContactId = null;

                        // Remove notifications for the location if it is being deactivated.
                        var notificationsDb = new NotificationsDb(logInfo.DbConnection, mIsServiceDb);
                        // Notifications are always deleted. Change events for them are built,
                        // written and recorded only on the service database, and only if at least
                        // one notification was removed.
                        var deletedNotifications = notificationsDb.DeleteForLocation(mUpdate.Location.Id, mIsServiceDb);
                        if (deletedNotifications.Count > 0 && mIsServiceDb) {
                            var logDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                            foreach (var notifyUpdate in deletedNotifications) {
                                var notificationChanges = Database.ChangeLogging.NotificationChangeLogger.LogChanges(notifyUpdate, null, logInfo);
                                foreach (var change in notificationChanges) {
                                    logDb.AddEventLog(change);
                                }
                                RecordedEvents.AddRange(notificationChanges);
                            }
                        }

                        // If there is a tool attached to the device, deactivate it and clear the pockets of the tools in the device
                        var deviceLink = new WcfDeviceGetter(logInfo.DbConnection).GetByInventoryLocationId(mUpdate.Location.Id);
                        // Applies only when a device record links this location to a tool. The
                        // device's own tool is deactivated through a nested ToolUpdater sharing
                        // the same LogInfo.
                        if (deviceLink?.ToolId != null) {
                            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
                            var device = toolGetter.GetByPrimaryKey(deviceLink.ToolId.Value);
                            if (device != null) {
                                device.Deactivated = true;
                                new ToolUpdater(new WcfToolUpdate { ToolID = device.ID, Tool = device }, mUdfCache, mIsServiceDb).ManageUpdate(logInfo);
                            }
                            // Only tools that currently sit in a pocket are touched. Each log is
                            // built before PocketID is set to null, so it records the old pocket
                            // moving to none.
                            var childTools = toolGetter.FilterByDeviceLocationId(deviceLink.InventoryLocationId).Where(t => t.PocketID != null).ToList();
                            childTools.ForEach(t =>
                            {
                                mModifiedToolLogs.Add(ToolLogBuilder.PocketIdChanged(logInfo.LogTime, logInfo.EmployeeId, t.ID, t.PocketID, null,
                                    t.HomeLocationID, GetLocationParentId(logInfo.DbConnection), null, deviceLink.InventoryLocationId));
                                t.PocketID = null;
                                var toolUpdater = new ToolUpdater(new WcfToolUpdate { ToolID = t.ID, Tool = t }, mUdfCache, mIsServiceDb);
                                toolUpdater.ManageUpdate(logInfo);
                            });

                            if (mIsServiceDb) {
                                // On the service database, tools in process at this location are
                                // moved to its parent logging location and their compartment is
                                // cleared.
                                new ToolsInProcessDb(logInfo.DbConnection).UpdateLocationIdAndClearCompartmentByLocationId(mUpdate.Location.Id, GetLocationParentId(logInfo.DbConnection));
                            }
                        }

                        // Deleting report schedules based at the location
                        new ScheduledReportDb(logInfo.DbConnection, mIsServiceDb).DeleteForLocationId(mUpdate.Location.Id);

                        // Remove locations from favorites list when deactivated
                        mUpdate.LocationFavoriteIds = null;
                        var locFavsGetter = new WcfLocationsFavoritesGetter(logInfo.DbConnection);
                        var allLocFavs = locFavsGetter.GetAll();
                        // Favorites owned by this location (Id1) are removed with a single Delete
                        // call, and only if any exist.
                        var ownerFavsToDelete = allLocFavs.Where(fav => fav.Id1 == mUpdate.Location.Id).ToList();
                        var locFavDb = new LocationsFavoritesDb(logInfo.DbConnection);
                        if (ownerFavsToDelete.Count > 0) {
                            locFavDb.Delete(new WcfIdRelation { Id1 = mUpdate.Location.Id, Id2 = -1 });
                        }

                        // Not on devices. Favorites held by other locations that point at this one
                        // (Id2) are removed. On the service database, each owner and this location
                        // get a LocationsFavorites pending update, and one deletion log is built
                        // per relation.
                        if (!mIsDevice) {
                            var targetFavsToDelete = allLocFavs.Where(fav => fav.Id2 == mUpdate.Location.Id).ToList();
                            if (targetFavsToDelete.Count > 0) {
                                locFavDb.Delete(new WcfIdRelation { Id1 = -1, Id2 = mUpdate.Location.Id });

                                if (mIsServiceDb) {
                                    var pendUpdateDb = new PendingUpdateDb(logInfo.DbConnection);
                                    targetFavsToDelete.ForEach(fav => pendUpdateDb.UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.LocationsFavorites, fav.Id1, logInfo.LogTime)));
                                    new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.LocationsFavorites, mUpdate.Location.Id, logInfo.LogTime));
                                    mModifiedLocationFavoritesLogs.AddRange(targetFavsToDelete.Select(fav => LocationsFavoritesLogBuilder.Deleted(logInfo.EmployeeId, fav.Id1, locTreeDb.GetParentLocationLoggingForLocationId(fav.Id1), fav.Id2, logInfo.LogTime)));
                                }
                            }
                        }

                        // Handle location tree
                        if (!LocationTypesExtensionMethods.IsLeafOnly(mPreviousItem.LocationType)) {
                            if (mPreviousItem.LocationType == LocationTypes.OperatorStation) {
                                // Moving the children of an operator station up a level
                                locTreeDb.MoveChildrenUpOneLevel(mUpdate.Location.Id);
                            }

                            if (!mIsDevice) {
                                var parentLocationId = locGetter.GetByChildLocationId(mUpdate.Location.Id).Id;
                                if (mIsServiceDb) {
                                    RecordedEvents.AddRange(new EmployeeDb(logInfo).MigrateEmployeeHomeLocations(mUpdate.Location.Id, parentLocationId));

                                    RecordedEvents.AddRange(new GroupDb(logInfo).MigrateGroupHomeLocations(mUpdate.Location.Id, parentLocationId));

                                    new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.HomeLocation, 1, logInfo.LogTime));
                                } else {
                                    new EmployeeDb(logInfo.DbConnection, mIsServiceDb).MigrateEmployeeHomeLocations(mUpdate.Location.Id, parentLocationId);
                                    new GroupDb(logInfo.DbConnection, mIsServiceDb).MigrateGroupHomeLocations(mUpdate.Location.Id, parentLocationId);
                                }
                            }
                        }

                        // Remove tool quantity monitors
                        var qtyMonitorGetter = new ToolQuantityMonitorsDb(logInfo.DbConnection);
                        // The result is also filtered by LocationID. Each remaining monitor is
                        // marked for deletion and stored on the update, so the monitor step later
                        // in the method applies the deletions on the service database.
                        var toolQtyMonitorsForLoc = qtyMonitorGetter.GetListOfAllForLocation(mUpdate.Location.Id).Where(qm => qm.LocationID == mUpdate.Location.Id).ToList();
                        toolQtyMonitorsForLoc.ForEach(qm => qm.Delete());
                        mUpdate.ToolQuantityMonitors = toolQtyMonitorsForLoc.ToArray();

                        // On the service database, a deactivated device location loses every
                        // pending update targeting it, and receives a SyncTimestamp pending update
                        // instead.
                        if (mIsServiceDb && deviceLink != null) {
                            Log.Write("Deleting pending updates for deactivated device location");
                            var pendingUpdateDb = new PendingUpdateDb(logInfo.DbConnection);
                            pendingUpdateDb.DeleteAllForTargetDeviceLocationId(mUpdate.Location.Id);
                            pendingUpdateDb.Add(new WcfPendingUpdate(PendingUpdateTypes.SyncTimestamp, 0, mUpdate.Location.Id, logInfo.LogTime, mUpdate.Location.Id));
                        }
                    }

                    // Evaluated on every update of a deactivated location, not only on the
                    // transition. Every tool at the location is deactivated through ToolUpdater,
                    // and a deactivation log is added for it.
                    if (mUpdate.DeactivateToolsOfDeactivatedDevice) {
                        var toolGetter = new WcfToolGetter(logInfo.DbConnection);
                        toolGetter.FilterByLocationId(mUpdate.Location.Id).ForEach(t =>
                        {
                            t.Deactivated = true;
                            var toolUpdater = new ToolUpdater(new WcfToolUpdate { ToolID = t.ID, Tool = t }, mUdfCache, mIsServiceDb);
                            toolUpdater.ManageUpdate(logInfo);
                            mModifiedToolLogs.Add(ToolLogBuilder.Deactivated(logInfo.LogTime, logInfo.EmployeeId, t.ID, t.HomeLocationID,
                                GetLocationParentId(logInfo.DbConnection)));
                        });
                    }
                }
                // Runs after the deactivation branch, so changes made there to the location (such
                // as the cleared ContactId) are persisted.
                locDb.Update(mUpdate.Location);
            }

            // A parent change is processed only when ParentId is given and differs from the
            // current parent. The current parent is null when the location has no tree parent.
            if (mUpdate.ParentId != null) {
                var previousParentLoc = locGetter.GetByChildLocationId(mUpdate.Location.Id);
                int? previousParentId = previousParentLoc?.Id;

                if (previousParentId != mUpdate.ParentId) {
                    // On a local database, a missing parent is replaced by a placeholder location.
                    // On the service database nothing is inserted here.
                    if (locGetter.GetByPrimaryKey(mUpdate.ParentId.Value) == null) {
                        HandleMissingLocationTreeParentReference(locDb, locTreeDb, mUpdate.ParentId.Value);
                    }

                    var locationIsLeafType = mUpdate.Location.LocationType.IsLeafOnly();

                    // For device-type locations, the device's tool gets its home location set to
                    // the new parent. On the service database, a device without a tool entry is
                    // logged as an error.
                    if (mUpdate.Location.LocationType.IsDevice()) {
                        var device = new WcfDeviceGetter(logInfo.DbConnection).GetByInventoryLocationId(mUpdate.Location.Id);
                        if (device?.ToolId != null) {
                            var deviceTool = new WcfToolGetter(logInfo.DbConnection).GetByPrimaryKey(device.ToolId.Value);
                            deviceTool.HomeLocationID = mUpdate.ParentId.Value;
                            new ToolsDb(logInfo.DbConnection, mIsServiceDb).Update(deviceTool);
                        } else if (mIsServiceDb) {
                            Log.Write(Log.Type.Error, "Expected device to have tool id entry on the service and it did not");
                        }
                    }

                    // Handle tree
                    if (locationIsLeafType) {
                        locTreeDb.MoveLeaf(mUpdate.Location.Id, mUpdate.ParentId.Value);
                    } else if (!mIsDevice) { // Devices don't handle / allow moves of parents since they are not leaf types

                        if (locTreeDb.IsNewParentCircularReference(mUpdate.Location.Id, mUpdate.ParentId.Value)) {
                            throw new ArgumentException("Cannot create circular reference in location tree", nameof(mUpdate.ParentId));
                        }
                        var parent = locGetter.GetByPrimaryKey(mUpdate.ParentId.Value);
                        if (parent == null) {
                            throw new ArgumentException("Requested parent id does not exist");
                        }

                        if (parent.Deactivated) {
                            throw new ArgumentException("Requested parent is deactivated");
                        }

                        var location = locGetter.GetByPrimaryKey(mUpdate.Location.Id);
                        if (!location.LocationType.IsParentTypeValid(parent.LocationType)) {
                            throw new ArgumentException($"Requested parent type {parent.LocationType} is not valid parent for child type {location.LocationType}");
                        }
                        locTreeDb.MoveSubTree(mUpdate.Location.Id, mUpdate.ParentId.Value);
                    }

                    // Only the service database records the move. Non-leaf moves notify devices
                    // with a HomeLocation pending update. ParentRemoved is written only when a
                    // previous parent existed; ParentAdded is always written.
                    if (mIsServiceDb) {
                        if (!locationIsLeafType) {
                            new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.HomeLocation, 1, logInfo.LogTime));
                        }

                        var eventLogDb = new EventLogDb(logInfo.DbConnection, mIsServiceDb);
                        if (previousParentId != null) {
                            var removedEvent = LocationLogBuilder.ParentRemoved(logInfo.LogTime, logInfo.EmployeeId, mUpdate.Location.Id,
                                previousParentId.Value, 1);
                            RecordedEvents.Add(removedEvent);
                            eventLogDb.AddEventLog(removedEvent);
                        }
                        var addedEvent = LocationLogBuilder.ParentAdded(logInfo.LogTime, logInfo.EmployeeId, mUpdate.Location.Id, mUpdate.ParentId.Value,
                            1);
                        RecordedEvents.Add(addedEvent);
                        eventLogDb.AddEventLog(addedEvent);
                    }
                }
            }

            // The previous contact is null for a new location, so a new location without a contact
            // skips this block. For example, going from contact 4 to null writes a relation with
            // Id2 of -1.
            int? previousContactId = mPreviousItem?.ContactId;
            if (previousContactId != mUpdate.Location.ContactId) {
                bool validForeignKey = true;

                // On local databases, a non-null contact is only linked if that employee exists
                // locally. When the check fails, the relation is not written.
                if (!mIsServiceDb && mUpdate.Location.ContactId != null) {
                    // We're doing this check because on the service will always have to add it back from scratch, however we can remove contact
                    // entries on a local database before syncing back to the service.
                    validForeignKey = new EmployeeDb(logInfo.DbConnection, mIsServiceDb).GetById(mUpdate.Location.ContactId.Value) != null;
                }

                if (validForeignKey) {
                    new LocationsContactsDb(logInfo.DbConnection).Add(new WcfIdRelation { Id1 = mUpdate.Location.Id, Id2 = mUpdate.Location.ContactId ?? -1 });
                }

                if (mIsServiceDb) {
                    new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.LocationContact, mUpdate.Location.Id, logInfo.LogTime));
                }
            }

            if (mUpdate.Configuration != null) {
                var dbInstance = new ConfigDb(logInfo.DbConnection);
                // Read here so LogChanges has the before-state. Delete removes the row; otherwise
                // the configuration is added or updated depending on whether a row already
                // existed.
                mPreviousConfig = new WcfConfigGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.Location.Id);

                if (mUpdate.Configuration.Delete) {
                    dbInstance.Delete(mUpdate.Location.Id);
                } else {
                    if (mPreviousConfig == null) {
                        dbInstance.Add(mUpdate.Configuration);
                    } else {
                        dbInstance.Update(mUpdate.Configuration);
                    }
                }
            }

            // Null leaves the assignments untouched, while an empty list (as set during
            // deactivation) clears them. The service constructor takes the whole LogInfo; the
            // local one takes only the connection. Returned events are recorded.
            if (mUpdate.EmployeeProfiles != null) {
                var db = mIsServiceDb ? new EmployeeLocationProfilesDb(logInfo) : new EmployeeLocationProfilesDb(logInfo.DbConnection);
                RecordedEvents.AddRange(db.UpdateEmployeeProfilesForLocation(mUpdate.Location.Id, mUpdate.EmployeeProfiles.ToArray()));
            }

            if (mUpdate.GroupProfiles != null) {
                var db = mIsServiceDb ? new GroupsLocationsProfilesDb(logInfo) : new GroupsLocationsProfilesDb(logInfo.DbConnection);
                RecordedEvents.AddRange(db.UpdateGroupProfilesForLocation(mUpdate.Location.Id, mUpdate.GroupProfiles.ToArray()));
            }

            if (mUpdate.AuditTypeIds != null) {
                var db = mIsServiceDb ? new AuditTypesLocationsDb(logInfo) : new AuditTypesLocationsDb(logInfo.DbConnection);
                RecordedEvents.AddRange(db.UpdateAuditTypesForLocation(mUpdate.Location.Id, mUpdate.AuditTypeIds.ToArray()));
            }

            // Monitor changes apply only on the service database. A local run ignores
            // ToolQuantityMonitors, including those collected during deactivation.
            if (mUpdate.ToolQuantityMonitors != null && mIsServiceDb) {
                mQtyMonitorUpdater = new ToolQuantityMonitorUpdater(mUpdate.ToolQuantityMonitors);
                mQtyMonitorUpdater.ManageUpdate(logInfo);
                mQtyMonitorUpdater.CreatePendingUpdates(logInfo);
            }

            // Applies the difference between stored and requested favorites. For example, stored
            // [3, 5] and requested [5, 8] delete 3 and add 8. Service logs are computed from the
            // stored list before any write.
            if (mUpdate.LocationFavoriteIds != null) {
                var locFavsGetter = new WcfLocationsFavoritesGetter(logInfo.DbConnection);
                var previousFavoriteIds = locFavsGetter.FilterByLocationId(mUpdate.Location.Id).Select(fav => fav.Id2).ToList();
                if (mIsServiceDb) {
                    var modified = LocationsFavoritesChangeLogger.LogChanges(mUpdate.LocationFavoriteIds, mUpdate.Location.Id, GetLocationParentId(logInfo.DbConnection), previousFavoriteIds, logInfo);
                    mModifiedLocationFavoritesLogs.AddRange(modified);
                }
                var locFavDb = new LocationsFavoritesDb(logInfo.DbConnection);
                previousFavoriteIds.Except(mUpdate.LocationFavoriteIds).ToList().ForEach(deletedFavId =>
                    locFavDb.Delete(new WcfIdRelation { Id1 = mUpdate.Location.Id, Id2 = deletedFavId }));
                mUpdate.LocationFavoriteIds.Except(previousFavoriteIds).ToList().ForEach(addedFavId =>
                    locFavDb.Add(new WcfIdRelation { Id1 = mUpdate.Location.Id, Id2 = addedFavId }));

                if (mIsServiceDb) {
                    new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.LocationsFavorites, mUpdate.Location.Id, logInfo.LogTime));
                }
            }
        }

        /// <summary>
        /// For example, location 42 yields "Temp42".
        /// </summary>
        public static string GetTempLocationName(int locationId)
        {
            return $"Temp{locationId}";
        }

        // Cannot populate location tree if the parentId does not reference an actual location, update must be made as a local only update.
        private void HandleMissingLocationTreeParentReference(LocationDb locDb, LocationTreeDb locTreeDb, int locId)
        {
            // On the service database this does nothing. Locally, the placeholder is an operator
            // station with a tree relation from -1, which lets the parent existence check in the
            // non-leaf move pass.
            if (!mIsServiceDb) {
                // Add temp entry for location
                Log.Write("Inserting temporary location for parent");
                locDb.Add(new WcfLocation(LocationTypes.OperatorStation) { Id = locId, Name = GetTempLocationName(locId) });
                locTreeDb.Add(new WcfIdRelation { Id1 = -1, Id2 = locId });
            }
        }
    }
}
