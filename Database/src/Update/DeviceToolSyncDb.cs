/*
 * Reconciles a device's local database with IDs that a service assigns, and builds the sync
 * payloads sent in both directions. The Get methods only read: drawer layout for one drawer, tools
 * whose IDs pass the local-ID filter, and non-local tools re-numbered with local IDs. The Remap
 * methods take pairs of old (local) and new IDs, write the row under the new ID, repoint every
 * referencing table, and delete the old row last. All reader and writer helpers share the one
 * connection passed to the constructor, and every tool remap logs through the same LogInfo created
 * there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace Database.Update
{
    public class DeviceToolSyncDb
    {
        /// <summary>
        /// Most tables get a writer (…Db, used for Add/Delete) and a reader (Wcf…Getter, used for
        /// lookups and filters), all built on mDbConnection. Remaps read through one and write
        /// through the other.
        /// </summary>
        private readonly RoiDb mRoiDb;
        private readonly WcfRoiGetter mRoiGetter;
        private readonly PocketsDb mPocketDb;
        private readonly WcfPocketGetter mPocketGetter;
        private readonly ToolsDb mToolDb;
        private readonly WcfToolGetter mToolGetter;
        private readonly ToolStatusDb mStatusDb;
        private readonly WcfToolStatusGetter mToolStatusGetter;
        private readonly ToolMaintenanceDb mToolMaintenanceDb;
        private readonly WcfToolMaintenanceGetter mToolMaintenanceGetter;
        private readonly IssuedToolDb mIssuedToolDb;
        private readonly ToolsParentChildDb mKitDb;
        private readonly WcfToolsParentChildGetter mToolParentChildGetter;
        private readonly PendingUpdateDb mPendingUpdateDb;

        /// <summary>
        /// Built once in the constructor with the employee and the current UTC time, so every remap
        /// on this instance is logged with that same timestamp.
        /// </summary>
        private readonly LogInfo mLogInfo;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// The connection is only stored, never opened or disposed here, so its lifetime belongs to
        /// the caller. Every helper below is bound to it.
        /// </summary>
        public DeviceToolSyncDb(DbConnection dbConnection, int employeeId, IUserDefinedFieldCacheProvider udfCache)
        {
            mDbConnection = dbConnection;
            mUdfCache = udfCache;

            mRoiDb = new RoiDb(mDbConnection, false);
            mRoiGetter = new WcfRoiGetter(mDbConnection);
            mPocketDb = new PocketsDb(mDbConnection, false);
            mPocketGetter = new WcfPocketGetter(mDbConnection);
            mToolDb = new ToolsDb(mDbConnection, false);
            mToolGetter = new WcfToolGetter(mDbConnection);
            mStatusDb = new ToolStatusDb(mDbConnection);
            mToolStatusGetter = new WcfToolStatusGetter(mDbConnection);
            mToolMaintenanceDb = new ToolMaintenanceDb(mDbConnection, false);
            mToolMaintenanceGetter = new WcfToolMaintenanceGetter(mDbConnection);
            mIssuedToolDb = new IssuedToolDb(mDbConnection);
            mKitDb = new ToolsParentChildDb(mDbConnection);
            mToolParentChildGetter = new WcfToolsParentChildGetter(mDbConnection);
            mPendingUpdateDb = new PendingUpdateDb(mDbConnection);


            mLogInfo = new LogInfo(mDbConnection, employeeId, DateTime.UtcNow);
        }

        /// <summary>
        /// For each pocket in the drawer at this device location, pairs the pocket and its ROI with
        /// their current local IDs. The receiver can return them with new IDs for RemapPocket,
        /// which compares Pocket.ID against LocalPocketID and Roi.ID against LocalRoiID.
        /// </summary>
        public WcfDeviceDrawerSyncInfo GetDrawerSyncInfoForService(int drawer, int deviceLocationId)
        {
            var pocketSyncInfoList = new List<WcfPocketSyncData>();
            var pocketsOfDrawer = mPocketGetter.FilterByDrawerAndDeviceLocation(drawer, deviceLocationId);
            foreach (var p in pocketsOfDrawer)
            {
                var roi = mRoiGetter.GetByPrimaryKey(p.ROIID);
                // The pocket's tool is looked up only so its ID can travel as LocalToolID. The
                // tool object itself is not sent.
                var tool = mToolGetter.GetByPocketId(p.ID);
                pocketSyncInfoList.Add(new WcfPocketSyncData
                {
                    Pocket = p,
                    LocalPocketID = p.ID,
                    Roi = roi,
                    LocalRoiID = roi.ID,
                    LocalToolID = tool.ID
                });
            }

            var info = new WcfDeviceDrawerSyncInfo
            {
                Drawer = drawer,
                DeviceLocationID = deviceLocationId,
                PalletInfo = new WcfPalletGetter(mDbConnection).FilterByDrawerNumber(drawer),
                PocketInfo = pocketSyncInfoList,
                DrawerData = new DrawerDataDb(mDbConnection).GetByDrawerNumber(drawer)
            };

            return info;
        }

        /// <summary>
        /// ToolID and Tool.ID start out equal in every item here. Any remap comes from the receiver
        /// changing Tool.ID and sending the item back to RemapTool.
        /// </summary>
        public List<WcfToolUpdate> GetToolSyncInfoForService()
        {
            var infos = new List<WcfToolUpdate>();

            var toolsInEIdRange = mToolGetter.FilterByLocalId();

            foreach (var t in toolsInEIdRange)
            {
                infos.Add(new WcfToolUpdate { ToolID = t.ID, Tool = t });
            }

            return infos;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing is read or re-numbered until the result is
        /// enumerated. Each item keeps the tool's current ID in ToolID and receives a fresh local
        /// ID in Tool.ID. For example, tool 40 yields ToolID 40 with Tool.ID set to the next local
        /// ID, which is the old/new pair that RemapTool expects.
        /// </summary>
        public IEnumerable<WcfToolUpdate> GetDownShiftSyncInfoForDevice()
        {
            List<WcfTool> tools = mToolGetter.FilterByNonLocalId();

            foreach (var tool in tools)
            {
                // ToolID is captured before the next line overwrites Tool.ID. Because
                // syncItem.Tool is the same object as tool, the list entry itself is changed as
                // well.
                WcfToolUpdate syncItem = new WcfToolUpdate { ToolID = tool.ID, Tool = tool };
                syncItem.Tool.ID = mToolGetter.GetNextAvailableLocalId();
                yield return syncItem;
            }
        }

        /// <summary>
        /// Remaps run in input order. The first failure is logged with the item's details and
        /// rethrown, so later items are not attempted.
        /// </summary>
        public void RemapDevicePockets(IEnumerable<WcfPocketSyncData> remapInfoList)
        {
            foreach (var remap in remapInfoList)
            {
                try
                {
                    RemapPocket(remap);
                }
                catch (Exception ex)
                {
                    Log.Write("Failed to execute remap " + remap.LogInfo());
                    Log.Write(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles the ROI first, then the pocket. Each part is skipped when its object is null or
        /// when its remote ID already equals the local one. For example, with LocalRoiID 3 and
        /// Roi.ID 120, ROI 120 is added if absent, pockets and event logs pointing at 3 are moved
        /// to 120, and ROI 3 is deleted.
        /// </summary>
        public void RemapPocket(WcfPocketSyncData remap)
        {
            if (remap.Roi != null)
            {
                if (remap.Roi.ID != remap.LocalRoiID)
                {
                    // The remote ROI is inserted only when no row has its ID. If one exists, the
                    // existing row is kept as is and references are still moved to it.
                    if (mRoiGetter.GetByPrimaryKey(remap.Roi.ID) == null)
                    {
                        mRoiDb.Add(remap.Roi);
                    }
                    else
                    {
                        // Conflict ? 
                    }

                    // Must run before the local ROI is deleted, so that no pocket or event log is
                    // left pointing at a removed ROI ID.
                    using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Pockets SET ROIID = @newRoiID WHERE ROIID = @oldRoiID", mDbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@newRoiID", SqlDbType.Int, remap.Roi.ID));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@oldRoiID", SqlDbType.Int, remap.LocalRoiID));
                        cmd.ExecuteNonQuery();
                    }

                    using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE EventLog SET RoiID = @newRoiID WHERE RoiID = @oldRoiID", mDbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@newRoiID", SqlDbType.Int, remap.Roi.ID));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@oldRoiID", SqlDbType.Int, remap.LocalRoiID));
                        cmd.ExecuteNonQuery();
                    }


                    mRoiDb.Delete(remap.LocalRoiID);
                }
            }

            if (remap.Pocket != null)
            {
                if (remap.Pocket.ID != remap.LocalPocketID)
                {
                    // Unlike the ROI branch, an existing pocket with the remote ID stops the remap
                    // with an exception. Nothing in the pocket branch has been written by then,
                    // but the ROI changes above have already run.
                    if (mPocketGetter.GetByPrimaryKey(remap.Pocket.ID) == null)
                    {
                        mPocketDb.Add(remap.Pocket);
                    }
                    else
                    {
                        throw new NotImplementedException("Remapping pocket conflicts not handled yet");
                    }

                    // Tools and both pallet pocket columns are repointed before the local pocket
                    // row is deleted at the end of this branch.
                    using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Tools SET PocketID = @newPocketID WHERE PocketID = @oldPocketID", mDbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@newPocketID", SqlDbType.Int, remap.Pocket.ID));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@oldPocketID", SqlDbType.Int, remap.LocalPocketID));
                        cmd.ExecuteNonQuery();
                    }

                    using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Pallets SET PalletPocketID = @newPocketID WHERE PalletPocketID = @oldPocketID", mDbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@newPocketID", SqlDbType.Int, remap.Pocket.ID));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@oldPocketID", SqlDbType.Int, remap.LocalPocketID));
                        cmd.ExecuteNonQuery();
                    }

                    using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Pallets SET ToolPocketID = @newPocketID WHERE ToolPocketID = @oldPocketID", mDbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@newPocketID", SqlDbType.Int, remap.Pocket.ID));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@oldPocketID", SqlDbType.Int, remap.LocalPocketID));
                        cmd.ExecuteNonQuery();
                    }

                    // The signature helper is scoped to the remote pocket's LocationID. The
                    // signature is re-keyed by adding a copy under the new pocket ID and then
                    // deleting the one under the old ID, not by updating it in place.
                    PocketSignaturesDb pocketSignaturesDb = new PocketSignaturesDb(mDbConnection, remap.Pocket.LocationID);
                    WcfPocketSignature pocketSig = pocketSignaturesDb.GetByPocketId(remap.LocalPocketID);
                    if (pocketSig != null)
                    {
                        pocketSig.PocketID = remap.Pocket.ID;
                        pocketSignaturesDb.Add(pocketSig);
                        pocketSignaturesDb.Delete(remap.LocalPocketID);
                    }

                    mPocketDb.Delete(remap.LocalPocketID);
                }
            }
        }

        /// <summary>
        /// Conflict event logs are saved before any tool is touched. If saving them fails, the
        /// error is logged and rethrown and no remap runs. After that, tools are remapped in order,
        /// and the first failing one is logged and rethrown.
        /// </summary>
        public void RemapDeviceTools(IEnumerable<WcfToolUpdate> remapInfoList, List<WcfEventLog> infoConflictEventLogs, bool forceReactivate = true)
        {
            try
            {
                var eventLogDb = new EventLogDb(mLogInfo.DbConnection, false);
                eventLogDb.AddEventLogs(infoConflictEventLogs);
            }
            catch (Exception ex)
            {
                Log.Write("Failed to save event logs");
                Log.Write(ex);
                throw;
            }

            foreach (var remap in remapInfoList)
            {
                try
                {
                    RemapTool(remap, forceReactivate);
                }
                catch (Exception ex)
                {
                    Log.Write("Failed to execute remap " + remap.LogInfo());
                    Log.Write(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Old and new IDs are read from the same item: ToolID is the local ID, Tool.ID is the ID
        /// to keep. For example, ToolID 7 with Tool.ID 5012 moves every reference from 7 to 5012
        /// and deletes tool 7 last. When the two are equal, only the reactivation and the
        /// ToolUpdater call below take effect.
        /// </summary>
        public void RemapTool(WcfToolUpdate remap, bool forceReactivate = true)
        {
            var oldToolId = remap.ToolID;
            var newToolId = remap.Tool.ID;

            // With the default of true, the incoming tool is written as active regardless of the
            // flag it arrived with.
            if (forceReactivate)
            {
                remap.Tool.Deactivated = false;
            }

            // We are adding a new tool (maybe), so sync it up.
            // Then figure out all the places that we need to remap
            new ToolUpdater(remap, mUdfCache, false, false).ManageUpdate(mLogInfo);


            // Everything below runs only for a real ID change. The old tool row is deleted at the
            // very end, after every referencing table has been moved.
            if (newToolId != oldToolId)
            {
                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Devices SET ToolID = @newToolID WHERE ToolID = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE Compartments SET ToolID = @newToolID WHERE ToolID = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                // Tags are dropped for the old ID rather than moved to the new one.
                using (DbCommand cmd = DalFactory.GetDbCommand("DELETE FROM Tags WHERE ToolID = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                // Status rows are moved by deleting each one and re-adding it with the new ToolID,
                // not by updating it in place.
                List<WcfToolStatus> toolStatusByToolId = mToolStatusGetter.FilterByToolId(oldToolId);
                foreach (var toolStatus in toolStatusByToolId)
                {
                    mStatusDb.Delete(toolStatus);
                    toolStatus.ToolID = newToolId;
                    mStatusDb.Add(toolStatus);
                }

                // Employee IDs (Id2) are collected first because the next call clears the old
                // tool's assignments. The same list is then assigned to the new tool. With no
                // assignments, neither call is made.
                var toolAssignments = new AssignedToolsGetter(mLogInfo.DbConnection).FilterByToolId(oldToolId).Select(at => at.Id2).ToList();
                if (toolAssignments.Count > 0)
                {
                    var assignedToolDb = new AssignedToolsDb(mLogInfo.DbConnection);
                    assignedToolDb.UpdateEmployeesAssignedToTool(oldToolId, new List<int>());
                    assignedToolDb.UpdateEmployeesAssignedToTool(newToolId, toolAssignments);
                }

                // The row is looked up by the old ID and then re-added with ChildId set to the new
                // ID, so it is keyed by child. The two updates that follow fix rows where the old
                // tool is a parent or top parent.
                WcfToolsParentChild parentChildInfo = mToolParentChildGetter.GetByPrimaryKey(oldToolId);
                if (parentChildInfo != null)
                {
                    mKitDb.Delete(parentChildInfo);
                    parentChildInfo.ChildId = newToolId;

                    mKitDb.Add(parentChildInfo);
                }

                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE ToolsParentChild SET ParentId = @newToolID WHERE ParentId = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }
                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE ToolsParentChild SET TopParentId = @newToolID WHERE TopParentId = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                // Maintenance records of the old tool are deleted, not moved to the new ID.
                List<WcfToolMaintenance> toolMaintenances = mToolMaintenanceGetter.FilterByToolId(oldToolId);
                foreach (WcfToolMaintenance wm in toolMaintenances)
                {
                    mToolMaintenanceDb.Delete(wm);
                }

                // The issued-tool row is re-keyed by delete and re-add. LoggingToolID references
                // in any row are then updated separately.
                var issuedTool = mIssuedToolDb.GetById(oldToolId); 
                if(issuedTool != null)
                {
                    mIssuedToolDb.Delete(oldToolId);
                    issuedTool.ToolId = newToolId;
                    mIssuedToolDb.Add(issuedTool);
                }
                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE IssuedTools SET LoggingToolID = @newToolID WHERE LoggingToolID = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                using (DbCommand cmd = DalFactory.GetDbCommand("UPDATE PendingUpdates SET ToolId = @newToolID WHERE ToolId = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                //Have to call this manually, or else the server will not send down anymore information for the tool that we just remapped.
                var pendingUpdate = new WcfPendingUpdate
                {
                    ToolId = newToolId,
                    TimeUpdated = DateTime.UtcNow,
                    LocationId = remap.Tool.DeviceLocationID,
                    UpdateType = PendingUpdateTypes.RequestToolAddedOrUpdatedFromThisDevice
                };
                // The same object is written four times with only UpdateType changed between
                // calls: tool, status, maintenance and assignments, all for the new ID at the
                // tool's DeviceLocationID.
                mPendingUpdateDb.UpdateForDevice(pendingUpdate);
                pendingUpdate.UpdateType = PendingUpdateTypes.RequestToolStatusAddedOrUpdatedFromThisDevice;
                mPendingUpdateDb.UpdateForDevice(pendingUpdate);
                pendingUpdate.UpdateType = PendingUpdateTypes.RequestToolMaintenanceAddedOrUpdatedFromThisDevice;
                mPendingUpdateDb.UpdateForDevice(pendingUpdate);
                pendingUpdate.UpdateType = PendingUpdateTypes.RequestAssignedToolsFromThisDevice;
                mPendingUpdateDb.UpdateForDevice(pendingUpdate);

                // Event log rows are repointed last, just before the old tool row is removed.
                using (var cmd = DalFactory.GetDbCommand("UPDATE EventLog SET ToolId = @newToolID WHERE ToolId = @oldToolID", mDbConnection))
                {
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@newToolID", SqlDbType.Int, newToolId));
                    cmd.Parameters.Add(DalFactory.GetDbParameter("@oldToolID", SqlDbType.Int, oldToolId));
                    cmd.ExecuteNonQuery();
                }

                mToolDb.Delete(oldToolId);
            }

        }
    }
}
