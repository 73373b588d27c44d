/*
 * Prepares a device's local database to join a service, either by restoring it from the service
 * backup or by merging the device's data with the service. Restore clears the join-related tables
 * and then downloads the backup. Merge works in stages. It commits a joining-employee overwrite
 * and a kit export, then remaps the database in a second transaction. Next it asks the service to
 * merge and, for drawerless locations, syncs sub locations, then clears and downloads the merged
 * database in one scope. It finishes by syncing part numbers, drawers, tools and kits. Each stage
 * enlists the same connection in its own ambient transaction and reports progress through an
 * optional callback.
 */
using System;
using System.Data.Common;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    public static class JoinServiceOperations
    {
        #region Public Methods

        /// <summary>
        /// The assumed language for this method is "I'm preparing the service to use this device."
        /// These operations should clear out the data as if this device is
        /// synchronized or adapted to supersede the current data on this service.
        /// </summary>
        public static void SyncDatabaseWithServiceBackupMode(DbConnection dbConnection, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, IFileStreamService streamService, IDisplayManagerBase info, WcfServiceInfo serviceInfo,
            Action<AbstractJoinServiceBGW.ReportProgressGroupingIds, string> statusCallback)
        {
            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Preparing);
            // Restore passes isMerging as false and uses the display manager's UDF cache, so
            // tables are cleared as for a full replacement before anything is downloaded.
            ClearDatabaseForSync(dbConnection, joinServiceInfo, deviceSerialNumber, false, info.UserDefinedFieldCache);

            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Downloading);
            DownloadFromServiceBackup(dbConnection, streamService, info, joinServiceInfo, serviceInfo);
        }

        /// <summary>
        /// Merging assumes that the service will be absorbing the data from the device
        /// and then updating the device with the intended configuration based on device type merge settings.
        /// </summary>
        public static void SyncDatabaseWithServiceMergeMode(DbConnection dbConnection, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, IDeviceService deviceService, IFileStreamService streamService, WcfServiceInfo serviceInfo,
            IDeviceInfoBase deviceInfo, bool deactivateBackup, Action<AbstractJoinServiceBGW.ReportProgressGroupingIds, string> statusCallback,
            IJoinServiceKitHandler kitHandler = null)
        {
            /*
             * NOTE: Remapping updates the device LOCATION ID and TOOL ID.
             * After this has been called, the referenced deviceInfo objects will be out of date.
             */

            if (deviceInfo.DeviceLocation.LocationType.HasDrawers() && !deviceInfo.DeviceLocation.LocationType.IsLeafOnly())
            {
                // A location type with drawers that is not leaf-only is rejected before any
                // database change, because the drawer and sub location paths below are separate
                // branches.
                throw new NotSupportedException("Assuming that location with drawers will not have sub locations in join service merge mode.");
            }

            // The connection is enlisted explicitly in the ambient transaction so its commands
            // commit with Complete. An exception before Complete rolls back both the employee
            // overwrite and the kit export.
            using (var ts = new System.Transactions.TransactionScope())
            {
                dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);
                var prepper = new DevicePreServiceJoinPrepper();
                prepper.JoiningEmployeeOverwrite(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo.DeviceLocation.Id);
                
                // Kits are exported before the remap so the reimports at the end of this method
                // can restore them after the tables are cleared and re-downloaded.
                kitHandler?.ExportKitsToFile(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo.UserDefinedFieldCache, true);

                ts.Complete();
            }

            using (var ts = new System.Transactions.TransactionScope())
            {
                dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);

                // The remap runs in its own scope after the first one has committed. It still
                // receives the caller's serial number, before that value is replaced from the join
                // info below.
                RemapDatabaseForSync(dbConnection, deviceInfo, deviceInfo.DeviceLocation, joinServiceInfo, deviceSerialNumber);
                
                ts.Complete();
            }

            // From here on the serial number is the one supplied by the service when present.
            // ClearTablesBeforeSync in the download scope uses this value.
            if (joinServiceInfo.JoiningSerialNumber != null)
            {
                deviceSerialNumber = joinServiceInfo.JoiningSerialNumber;
            }

            
            // Drawerless locations ask the service to merge before the database download. Drawer
            // locations do it only after every drawer has been synced further down.
            if (!deviceInfo.DeviceLocation.LocationType.HasDrawers())
            {
                Common.Log.Write($"About to request JoinServiceMerge to update pre-existing tools/sub locations on service, deactivate tools = {deactivateBackup}");
                statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    GUIStrings.Update + ": " + GUIStrings.Previous + " " + GUIStrings.Tools);
                deviceService.JoinServiceMerge(deactivateBackup);
                
                // locations without drawers need to sync sub locations as well
                var subLocationSyncer = new DeviceSubLocationSyncer();
                // A null result means there are no sub locations to send, and the else branch only
                // logs that.
                var info = subLocationSyncer.GetSubLocationSyncInfo(dbConnection, joinServiceInfo.JoiningLocationId);

                if (info != null)
                {
                    Common.Log.Write($"Sending {info.SubLocations.Count} active sublocations to service for sync");
                    statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, GUIStrings.SubLocations);
                    var subLocationsTransformed = deviceService.SyncSubLocations(info);

                    // Any tag or customer id conflict reported by the service stops the join here,
                    // before the local sub locations are remapped.
                    if (subLocationsTransformed.SubLocations.Any(r => r.TagConflict || r.CustomerIdConflict))
                    {
                        throw new NotImplementedException("tag/customer id conflict needs to be handled!");
                    }

                    Common.Log.Write("Remapping sub locations after service sync");
                    using (var ts = new System.Transactions.TransactionScope())
                    {
                        dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);
                        // Local sub locations are remapped to the values returned by the service,
                        // not to the values that were sent.
                        subLocationSyncer.RemapSubLocations(dbConnection, subLocationsTransformed.SubLocations);
                        ts.Complete();
                    }
                }
                else
                {
                    Common.Log.Write("No sub locations to sync");
                }
            }

            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    GUIStrings.Database + ": " + GUIStrings.Preparing);
            var jsPrepper = new DevicePreServiceJoinPrepper();
            try
            {
                // Clearing and downloading share one scope with a five-minute timeout. If the
                // download fails, the clear is rolled back too and the local tables are left as
                // the remap committed them.
                using (var ts = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, System.TimeSpan.FromMinutes(5)))
                {
                    dbConnection.EnlistTransaction(System.Transactions.Transaction.Current);
                    jsPrepper.ClearTablesBeforeSync(dbConnection, joinServiceInfo.JoiningEmployeeId,
                        deviceSerialNumber, joinServiceInfo.JoiningLocationId,
                        true, deviceInfo.UserDefinedFieldCache);
                    statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                        GUIStrings.Database + ": " + GUIStrings.Downloading);
                    var dbSyncer = new DbSyncerMerge(joinServiceInfo.JoiningEmployeeId, joinServiceInfo.JoiningLocationId, deviceInfo);
                    dbSyncer.SyncWithService(streamService, dbConnection, serviceInfo);
                    ts.Complete();
                }
            }
            catch (Exception)
            {
                // After a failure the UDF cache is refreshed so it reloads from the rolled-back
                // database. The exception is then rethrown with its original stack.
                Common.Log.Write("Refreshing udf cache after error during transaction scope");
                deviceInfo.UserDefinedFieldCache?.RefreshCache();
                throw;
            }

            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, GUIStrings.PartNumbers);
            var pnSyncer = new DevicePartNumberSyncer();
            // This syncer receives the connection string rather than dbConnection, and it runs
            // after the scope has completed, outside any transaction opened here.
            pnSyncer.SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningLocationId, deviceInfo.UserDefinedFieldCache);

            if (deviceInfo.DeviceLocation.LocationType.HasDrawers())
            {
                // IMPORTANT: For some reason we need to do this after tools sync so that pooling knows about the
                // mfg and cal records...?

                var drawerPnSyncer = new DeviceDrawerSyncer();
                // Drawers are synced one at a time, numbered 1 through 14, with a status update
                // for each drawer.
                for (int i = 1; i <= 14; i++)
                {
                    statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    $"{GUIStrings.Pockets} ({GUIStrings.Drawer}: {i})");
                    drawerPnSyncer.SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningEmployeeId,
                        joinServiceInfo.JoiningLocationId, i, deviceInfo.UserDefinedFieldCache);
                }

                Common.Log.Write($"About to abandon pre-existing tools on service, deactivate = {deactivateBackup}");
                statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    GUIStrings.Update + ": " + GUIStrings.Previous + " " + GUIStrings.Tools);
                // For drawer locations, the service merge comes only after all drawer pockets are
                // synced, which is the reverse of the drawerless order above.
                deviceService.JoinServiceMerge(deactivateBackup);
            }

            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, GUIStrings.Inventory);
            var toolSyncer = new DeviceToolSyncer();
            // Inventory tools are synced after part numbers and drawers, and the post-join fixup
            // below runs after this tool sync.
            toolSyncer.SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningEmployeeId, deviceInfo.UserDefinedFieldCache);

            jsPrepper.DeviceToolFixupPostJoin(dbConnection, joinServiceInfo.JoiningLocationId);

            if (kitHandler != null)
            {
                // UpdateInfo is called first so the handler uses the current join info and
                // services. Kits without pockets are then reimported before kits in pockets, and
                // both use the same locator.
                var locator = ServiceJoinFileOps.GetKitExportNoPocketsFileTypesLocator();
                kitHandler.UpdateInfo(joinServiceInfo, deviceService, streamService);
                kitHandler.ReimportNoPocketsKitsFromFile(locator);
                kitHandler.ReimportKitsInPocketsFromFile(locator, dbConnection);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: clear old service events and updates, overwrite the joining
        /// employee, prep, then remap. The device's own location id is used for the overwrite and
        /// the prep, and the joining ids are used for the remap. No transaction is opened here, so
        /// the merge caller wraps it in a scope.
        /// </summary>
        public static void RemapDatabaseForSync(DbConnection dbConnection, IDisplayManagerBase info,
            ToolControlSystem.Wcf.WcfLocation deviceLocation, WcfDeviceJoinServiceInfo joinServiceInfo, string deviceSerialNumber)
        {
            var prepper = new DevicePreServiceJoinPrepper();
            prepper.PreClearOldServiceEventsAndUpdates(dbConnection);
            prepper.JoiningEmployeeOverwrite(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceLocation.Id);

            prepper.SyncPrep(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceLocation.Id, info.UserDefinedFieldCache);

            prepper.DeviceRemap(dbConnection, deviceSerialNumber, joinServiceInfo.JoiningLocationId,
                joinServiceInfo.JoiningToolId, joinServiceInfo.JoiningSerialNumber, joinServiceInfo.JoiningEmployeeId, info.UserDefinedFieldCache);
        }

        /// <summary>
        /// Thin wrapper that builds a prepper and clears tables using the joining employee and
        /// location ids from the join info.
        /// </summary>
        public static void ClearDatabaseForSync(DbConnection dbConnection, ToolControlSystem.Wcf.WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, bool isMerging, IUserDefinedFieldCacheProvider udfCache)
        {
            var prepper = new DevicePreServiceJoinPrepper();
            prepper.ClearTablesBeforeSync(dbConnection, joinServiceInfo.JoiningEmployeeId,
                deviceSerialNumber, joinServiceInfo.JoiningLocationId, isMerging, udfCache);
        }

        /// <summary>
        /// The restore syncer is keyed by the joining location id and downloads into dbConnection.
        /// It expects the tables to have been cleared first, as the backup-mode method does.
        /// </summary>
        public static void DownloadFromServiceBackup(DbConnection dbConnection, IFileStreamService streamService,
            IDisplayManagerBase info, ToolControlSystem.Wcf.WcfDeviceJoinServiceInfo joinServiceInfo,
            WcfServiceInfo serviceInfo)
        {
            var dbSyncer = new DbSyncerRestore(joinServiceInfo.JoiningLocationId, info);
            dbSyncer.SyncWithService(streamService, dbConnection, serviceInfo);
        }
        #endregion
    }
}
