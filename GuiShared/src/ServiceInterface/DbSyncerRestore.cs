/*
 * Restores one device location's local database from the service. Each override asks the service
 * stream for one entity set, mostly keyed by the joining location id, and bulk-writes it into the
 * local database through the matching Db class on the shared mDbConnection. For the tool-linked
 * sets (issued tools, maintenances, kit parent-child links and statuses), the write is followed by
 * deleting rows tied to deactivated tools and by queuing one pending update per incoming row, so
 * devices learn that those tools changed.
 */
using Database;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Log = Common.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ToolControlSystem.LocalizedEnums;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Unlike DbSyncerMerge, which leaves most overrides empty and strips its own records, every
    /// entity override here writes data, including batteries, device parameters, pocket signatures,
    /// drawer data and ROIs.
    /// </summary>
    public class DbSyncerRestore : AbstractDeviceDbSyncer
    {
        /// <summary>
        /// The device's location id goes to the base as the joining location, and is read back as
        /// mJoiningLocationId, the DataKey of most requests below.
        /// </summary>
        public DbSyncerRestore(int deviceLocationId, IDisplayManagerBase info) 
            : base(deviceLocationId, info)
        {
        }

        protected override void BatteriesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Batteries);
            mLog.Append("BatteriesSync ");
            // Keyed by location, so only batteries belonging to this location are fetched and
            // written.
            var batteriesToRestore = DeserializeStreamRequest<List<WcfBattery>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllBatteryListForLocationID,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(batteriesToRestore, new BatteryDb(mDbConnection));
        }

        protected override void DevicesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Devices);
            mLog.Append("DevicesSync ");
            // This request carries no location key, so devices from all locations come back, not
            // just this one's.
            var devicesToRestore = DeserializeStreamRequest<List<WcfDevice>>(DbStreamDataTypes.GetAllDeviceListFull);
            // Example: with mJoiningLocationId 5, a device at location 5 keeps its ToolId and a
            // device at location 7 is written with ToolId null.
            devicesToRestore.Where(d => d.InventoryLocationId != mJoiningLocationId).ToList().ForEach(d => d.ToolId = null); //only set devices at our location to have the tool's IDs. The rest can be further set when their tool connections are refreshed during sync. If a tool isn't synced into the away DB, it would break the away location's database (but that should never happen)
            WriteItemsToDbBulk(devicesToRestore, new DeviceDb(mDbConnection));
        }

        protected override void DeviceParameterSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Device + " - " + GUIStrings.Parameters);
            mLog.Append("DeviceParameterSync ");
            var parameterToRestore = DeserializeStreamRequest<List<WcfParameter>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllDeviceParameters,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(parameterToRestore, new DeviceParametersDb(mDbConnection));
        }

        protected override void IssuedToolsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.ToolsIssued);
            mLog.Append("IssuedToolsSync ");
            // Held in a variable because the same instance both receives the bulk write and then
            // runs the deactivated-tool cleanup.
            var localIssueToolDb = new IssuedToolDb(mDbConnection);
            var issuedToolsToRestore = DeserializeStreamRequest<List<WcfIssuedTool>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.IssuedTools,
                DataKey = mJoiningLocationId
            });
            WriteItemsToDbBulk(issuedToolsToRestore, localIssueToolDb);
            // Runs after the write, so issued-tool rows that were just restored for deactivated
            // tools are removed as well.
            localIssueToolDb.DeleteAllAssignedToDeactivatedTools();

            //trigger updates for all tools from the incoming issue event sync list...
            var pendingUpdateDb = new PendingUpdateDb(mDbConnection);
            // A single update object is reused. TimeUpdated is taken once, so every queued update
            // shares one timestamp, and only ToolId changes per row.
            var upd = new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.IssuedToolInfo
            };

            // One UpdateForDevice call per incoming row, so a tool issued in two rows is queued
            // twice. An empty list queues nothing.
            foreach (var tool in issuedToolsToRestore)
            {
                upd.ToolId = tool.ToolId;
                pendingUpdateDb.UpdateForDevice(upd);
            }
        }

        /// <summary>
        /// Pallet rows for this location only, written through PalletsDb.
        /// </summary>
        protected override void PalletsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Pallets);
            mLog.Append("PalletsSync ");
            var palletsToRestore = DeserializeStreamRequest<List<WcfPallet>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.Pallets,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(palletsToRestore, new PalletsDb(mDbConnection));
        }

        protected override void CompartmentsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Compartments);
            mLog.Append("CompartmentsSync ");

            var compartmentsToRestore = DeserializeStreamRequest<List<WcfCompartment>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllCompartmentList,
                DataKey = mJoiningLocationId
            });

            // CompartmentDb gets an extra true argument here, unlike the other Db constructors in
            // this class.
            WriteItemsToDbBulk(compartmentsToRestore, new CompartmentDb(mDbConnection, mUseServiceDb, true));
        }

        protected override void PocketsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Pockets);
            mLog.Append("PocketsSync ");

            var pocketsToRestore = DeserializeStreamRequest<List<WcfPocket>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllPockets,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(pocketsToRestore, new PocketsDb(mDbConnection, mUseServiceDb));
        }

        protected override void PocketSignaturesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Pockets + " " + GUIStrings.Data);
            mLog.Append("PocketSignaturesSync ");
            var pocketSigs = DeserializeStreamRequest<List<WcfPocketSignature>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllPocketSignatures,
                DataKey = mJoiningLocationId
            });

            // PocketSignaturesDb is the only writer here that also receives the location id in its
            // constructor.
            WriteItemsToDbBulk(pocketSigs, new PocketSignaturesDb(mDbConnection, mJoiningLocationId));
        }

        protected override void DrawerDataSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Drawer + " " + GUIStrings.Data);
            mLog.Append("DrawerDataSync ");
            var drawerData = DeserializeStreamRequest<List<WcfDrawerData>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllDrawerData,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(drawerData, new DrawerDataDb(mDbConnection));
        }

        protected override void ROIsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.ROIs);
            mLog.Append("ROIsSync ");
            var rois = DeserializeStreamRequest<List<WcfRoi>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.Rois,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(rois, new RoiDb(mDbConnection, mUseServiceDb));
        }

        protected override void ToolMaintenancesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.ToolMaintenance);
            mLog.Append("ToolMaintenancesSync ");
            // Created before the request so the same instance can write and then clean up. It is
            // passed false rather than mUseServiceDb.
            var maintenanceDb = new ToolMaintenanceDb(mDbConnection, false);
            var maintenancesToRestore = DeserializeStreamRequest<List<WcfToolMaintenance>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllToolMaintenances,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(maintenancesToRestore, maintenanceDb);
            // Like the issued-tool cleanup, this follows the bulk write so restored maintenance
            // rows for deactivated tools are dropped too.
            maintenanceDb.DeleteAllAssignedToDeactivatedTools();

            //trigger updates for all tools from the maintenance timer list...
            var pendingUpdateDb = new PendingUpdateDb(mDbConnection);
            // Same reused-object pattern as IssuedToolsSync, tagged MaintenanceTimerEntry so
            // devices treat these as maintenance timer changes.
            var upd = new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.MaintenanceTimerEntry
            };
            // Queues an update per maintenance row using that row's ToolId. Tools with several
            // maintenance entries are queued once per entry.
            foreach (var maintItem in maintenancesToRestore)
            {
                upd.ToolId = maintItem.ToolId;
                pendingUpdateDb.UpdateForDevice(upd);
            }
        }

        protected override void ToolParentChildsSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Kits);
            mLog.Append("ToolParentChildsSync ");
            // Kept so the same instance writes the links, prunes them and recomputes top parents.
            var parentChildDb = new ToolsParentChildDb(mDbConnection);
            var parentChildsToRestore = DeserializeStreamRequest<List<WcfToolsParentChild>>(
                new WcfDbStreamRequest
                {
                    DataType = DbStreamDataTypes.GetAllToolsParentsChildsForInventoryLocationID,
                    DataKey = mJoiningLocationId
                });

            WriteItemsToDbBulk(parentChildsToRestore, parentChildDb);
            // Links whose parent is a deactivated tool are removed before the top-parent refresh,
            // so the refresh works only on the links that remain.
            parentChildDb.DeleteAllWithParentsAssignedToDeactivatedTools();
            // Recomputes each link's top parent after the bulk write, since the incoming rows may
            // add or change kit hierarchies.
            parentChildDb.RefreshAllTopParentIds();

            //trigger updates for all tools from the kit parent list... (the parent is the only item indiving the TC tablets should know about...)
            var pendingUpdateDb = new PendingUpdateDb(mDbConnection);
            var upd = new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.KitParentChildEntry
            };
            foreach (var rel in parentChildsToRestore)
            {
                // The update uses the parent id, not the child. Example: links 10→11 and 10→12
                // queue two updates, both for tool 10.
                upd.ToolId = rel.ParentId;
                pendingUpdateDb.UpdateForDevice(upd);
            }
        }

        protected override void ToolsSync()
        {
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_ToolsTab);
            mLog.Append("ToolsSync ");
            // Tools are requested by inventory location, so only tools held at this location are
            // restored.
            var toolsToRestore = DeserializeStreamRequest<List<WcfTool>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllToolListForInventoryLocationID,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(toolsToRestore, new ToolsDb(mDbConnection, mUseServiceDb));
        }

        protected override void ToolStatusSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Status);
            mLog.Append("ToolStatusSync ");
            // Kept so the same instance writes the statuses and then deletes those for deactivated
            // tools.
            var toolStatusDb = new ToolStatusDb(mDbConnection);
            var toolStatusToRestore = DeserializeStreamRequest<List<WcfToolStatus>>(new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.GetAllToolsStatusForInventoryLocationID,
                DataKey = mJoiningLocationId
            });

            WriteItemsToDbBulk(toolStatusToRestore, toolStatusDb);
            // Runs after the write, so status rows just restored for deactivated tools are removed
            // too.
            toolStatusDb.DeleteAllAssignedToDeactivatedTools();

            //trigger updates for all tools from the restored list...
            var pendingUpdateDb = new PendingUpdateDb(mDbConnection);
            // Same reused pending-update pattern, tagged ToolStatusChanged.
            var upd = new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.ToolStatusChanged
            };
            foreach (var item in toolStatusToRestore)
            {
                // The status type spells the field ToolID, unlike the ToolId used on the other
                // types in this class.
                upd.ToolId = item.ToolID;
                pendingUpdateDb.UpdateForDevice(upd);
            }
        }

    }
}
