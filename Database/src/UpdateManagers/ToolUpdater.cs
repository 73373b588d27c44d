using Database.ChangeLogging;
using Database.Getters;
using Database.UserDefinedFields;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Change logging is not supported yet
    /// </summary>
    public class ToolUpdater : IDbUpdateManager
    {
        /// <summary>
        /// One entry per queued change; every list built from it keeps the same order and length.
        /// </summary>
        readonly private List<WcfToolUpdate> mUpdates;
        private List<WcfTool> mPreviousItems;
        readonly private bool mUseDbIdentity;
        readonly private List<UpdateAndPrevious> mUpdatesWithPrevious;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public class UpdateAndPrevious
        {
            public UpdateAndPrevious(WcfToolUpdate update, WcfTool previous = null)
            {
                Update = update;
                Previous = previous;
            }

            public WcfToolUpdate Update { get; }
            public WcfTool Previous { get; }
        }

        public ToolUpdater(WcfToolUpdate update, IUserDefinedFieldCacheProvider udfCache, bool useDbIdentity = false, bool createToolAsDeactivated = false)
            : this(new List<WcfToolUpdate> { update }, udfCache, useDbIdentity)
        {
            mCreateNewToolDeactivated = createToolAsDeactivated;
        }

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolUpdater;
        private readonly bool mCreateNewToolDeactivated = false;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();
        public bool ToolsParentChildModified { get; private set; } = false;

        /// <summary>
        /// Without the previous states, ManageUpdate loads them from the database by tool ID before
        /// making any change.
        /// </summary>
        public ToolUpdater(List<WcfToolUpdate> updates, IUserDefinedFieldCacheProvider udfCache, bool useDbIndentity = false)
        {
            mUpdates = updates;
            mUseDbIdentity = useDbIndentity;
            mUdfCache = udfCache;
        }

        /// <summary>
        /// The previous states come from the caller, so nothing is read back from the database. A
        /// null Previous is treated as a new tool.
        /// </summary>
        public ToolUpdater(List<UpdateAndPrevious> updatesWithPrevious, IUserDefinedFieldCacheProvider udfCache, bool useDbIndentity = true)
        {
            mUdfCache = udfCache;
            mUpdatesWithPrevious = updatesWithPrevious;
            mUpdates = updatesWithPrevious.Select(uwp => uwp.Update).ToList();
            mUseDbIdentity = useDbIndentity;
            mPreviousItems = updatesWithPrevious.Select(uwp => uwp.Previous).ToList();
        }

        public string GetUpdateType()
        {
            return "ToolUpdater";
        }

        public string GetUpdateInfo()
        {
            string updateInfo = null;
            if (mUpdates?.Count > 1)
            {
                updateInfo = string.Format("Number of Updates = {0}", mUpdates.Count);
            }
            else if (mUpdates?.Count == 1)
            {
                updateInfo = mUpdates.First().LogInfo();
            }

            return updateInfo ?? "(Empty)";
        }

        /// <summary>
        /// Counts only the non-null previous tools. For example, 3 updates where 1 tool is new
        /// gives "2 / 3". Before ManageUpdate runs with the list-only constructor, mPreviousItems
        /// is null and the count is 0.
        /// </summary>
        public string GetPreviousInfo()
        {
            if (mUpdates.Count > 1)
            {
                int previousToolCount = mPreviousItems?.Count(pt => pt != null) ?? 0;
                return string.Format("Number of previous tools / updates = {0} / {1}", previousToolCount, mUpdates.Count);
            }

            return mUpdates.Count == 1 ? mPreviousItems?.FirstOrDefault()?.LogInfo() ?? "(Empty)" : "(Empty)";
        }

        /// <summary>
        /// With DB identity this returns an empty list; on the other path it throws, so callers
        /// must not log changes for imports.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            if (mUseDbIdentity)
            {
                return new List<WcfEventLog>();
            }
            
            throw new NotImplementedException("to do");
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfToolUpdateValidator.Validate(mUpdates, logInfo.DbConnection, mUseDbIdentity, mUdfCache);
        }

        /// <summary>
        /// The order of these steps matters. Previous states are read before any write. Unique
        /// values are freed before tools take them. Tools must exist before maintenance, statuses,
        /// issues and kits refer to them.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            List<UpdateAndPrevious> updatesWithPrevious = mUpdatesWithPrevious ?? LoadPreviousItems(logInfo.DbConnection);

            PreClearUniqueFields(logInfo.DbConnection);

            HandleToolAddsAndUpdates(logInfo, updatesWithPrevious);

            CreateToolMaintenancesForToolSpecialCases(logInfo.DbConnection, updatesWithPrevious);

            HandleAssociatedToolUpdates(logInfo.DbConnection, updatesWithPrevious);
        }

        private List<UpdateAndPrevious> LoadPreviousItems(DbConnection dbConnection)
        {
            WcfToolGetter toolGetter = new WcfToolGetter(dbConnection);
            // A whole-tool update uses Tool.ID; an update with only associated data falls back to
            // ToolID. A null previous tool means the tool does not exist yet.
            var updatesWithPrevious = mUpdates.Select(u => new UpdateAndPrevious(u, toolGetter.GetByPrimaryKey(u.Tool?.ID ?? u.ToolID))).ToList();
            mPreviousItems = updatesWithPrevious.Select(uwp => uwp.Previous).ToList();
            return updatesWithPrevious;
        }
        
        /// <summary>
        /// Frees a tag, customer ID or color tag held by another tool, so that the adds and updates
        /// that follow do not collide on unique columns.
        /// </summary>
        private void PreClearUniqueFields(DbConnection dbConnection)
        {
            var toolDb = new Update.ToolsDb(dbConnection, mUseDbIdentity);
            foreach (var update in mUpdates)
            {
                if (update.Tool != null)
                {
                    if (update.Tool.Tag != null)
                    {
                        toolDb.ClearTagNotAssignedToTool(update.Tool.ID, update.Tool.Tag);
                    }
                    if (update.Tool.CustomerID != null || update.Tool.ColorTag.HasValue)
                    {
                        toolDb.ClearUniqueFieldsNotAssignedToId(update.Tool.ID, update.Tool.CustomerID, update.Tool.ColorTag);
                    }
                }
            }
        }

        private void CreateToolMaintenancesForToolSpecialCases(DbConnection dbConnection, List<UpdateAndPrevious> updatesWithPrevious)
        {
            foreach (UpdateAndPrevious updateWithPrevious in updatesWithPrevious)
            {
                WcfToolUpdate toolUpdate = updateWithPrevious.Update;
                WcfTool previousTool = updateWithPrevious.Previous;

                // The && binds tighter than the ||. The first case is a tool that becomes active
                // when it was deactivated or did not exist. The second is a change of
                // MasterToolID. In both cases the master maintenances are copied onto the tool
                // again.
                if (toolUpdate.Tool?.Deactivated == false && (previousTool?.Deactivated ?? true) || toolUpdate.Tool != null && previousTool != null && toolUpdate.Tool.MasterToolID != previousTool.MasterToolID) //if reactivating or updating MasterToolID
                {
                    List<WcfMasterMaintenance> masterMaintenances = new Update.MasterMaintenanceDb(dbConnection, mUseDbIdentity).GetListForMasterToolId(toolUpdate.Tool.MasterToolID);
                    foreach (WcfMasterMaintenance masterMaintenance in masterMaintenances)
                    {
                        WcfToolMaintenance toolMaintenance = masterMaintenance.ConvertToNewToolMaintenance(toolUpdate.Tool.ID);
                        new Update.ToolMaintenanceDb(dbConnection, false).Add(toolMaintenance);
                    }
                }
            }
        }

        /// <summary>
        /// New tools are inserted in one batch at the end when IDs are supplied. With DB identity
        /// they are inserted one at a time, so each can receive its generated ID.
        /// </summary>
        private void HandleToolAddsAndUpdates(LogInfo logInfo, List<UpdateAndPrevious> updatesWithPrevious)
        {
            DbConnection dbConnection = logInfo.DbConnection;
            var toolDb = new Update.ToolsDb(dbConnection, mUseDbIdentity);
            var toolInsertList = new List<WcfTool>();
            foreach (var updateAndPrevious in updatesWithPrevious)
            {
                WcfToolUpdate toolUpdate = updateAndPrevious.Update;
                WcfTool previousTool = updateAndPrevious.Previous;
                int toolId = toolUpdate.Tool?.ID ?? toolUpdate.ToolID;

                if (toolUpdate.Tool != null)
                {
                    if (previousTool == null)
                    {
                        // A new tool that is already deactivated and has no master tool is not
                        // written at all.
                        if (toolUpdate.Tool.Deactivated && toolUpdate.Tool.MasterToolID == 0)
                        {
                            //do nothing if already deactivated
                        }
                        else if (mCreateNewToolDeactivated)
                        {
                            // The stub is stored deactivated and without tag, customer ID or color
                            // tag, so it takes no unique values. The values are then put back on
                            // the object, so later steps and the caller still see them.
                            toolUpdate.Tool.Deactivated = true;
                            string togleTag = toolUpdate.Tool.Tag;
                            string togleCustomerId = toolUpdate.Tool.CustomerID;
                            int? toggleColorTag = toolUpdate.Tool.ColorTag;
                            toolUpdate.Tool.Tag = null;
                            toolUpdate.Tool.CustomerID = null;
                            toolUpdate.Tool.ColorTag = null;
                            toolDb.Add(toolUpdate.Tool); //A stub to hold a replaced CompartmentId, IssuedTool, ...
                            toolUpdate.Tool.Tag = togleTag;
                            toolUpdate.Tool.CustomerID = togleCustomerId;
                            toolUpdate.Tool.ColorTag = toggleColorTag;
                        }
                        else
                        {
                            if (mUseDbIdentity)
                            {
                                toolDb.Add(toolUpdate.Tool); //we must do a separate insert for each tool so that we can get the column identity value
                            }
                            else
                            {
                                toolInsertList.Add(toolUpdate.Tool);
                            }
                        }

                        //Add new tool status
                        if (toolUpdate.ToolStatuses != null)
                        {
                            foreach (var status in toolUpdate.ToolStatuses)
                            {
                                status.ToolID = toolUpdate.Tool.ID; //Reset the id just in case SQL didn't follow adds in order
                            }
                        }

                        //Add new tool maintenance
                        if (toolUpdate.ToolMaintenances != null)
                        {
                            foreach (var maint in toolUpdate.ToolMaintenances)
                            {
                                maint.ToolId = toolUpdate.Tool.ID; //Reset the id just in case SQL didn't follow adds in order
                            }
                        }

                        //Add new Issued Tool
                        if (toolUpdate.IssuedTool != null)
                        {
                            // Equal IDs mark a phantom issue. Its logging ID is pointed at the
                            // replaced tool, so the foreign key still refers to an existing row.
                            if (toolUpdate.IssuedTool.ToolId == toolUpdate.IssuedTool.LoggingToolId)
                            {
                                //The previous issued tool is a phantom!
                                //Replace the logging tool ID with the tool ID in the phantom issue to avoid a violation of the foreign key constraint
                                //Phantom tools are issued in the kit issue manager when all kit tool statuses changed or deleted
                                toolUpdate.IssuedTool.LoggingToolId = toolUpdate.ToolID; // where toolUpdate.ToolID is the tool ID that was replaced
                            }
                            // The issue is moved onto the replaced tool ID. It is written later,
                            // only if UpdateIssuedTool is set.
                            toolUpdate.IssuedTool.ToolId = toolUpdate.ToolID;
                        }
                    }
                    else if (!previousTool.Deactivated && toolUpdate.Tool.Deactivated)//deactivating - remove associations
                    {
                        //Tool Maintenance
                        toolUpdate.ToolMaintenances = null;
                        new Update.ToolMaintenanceDb(dbConnection, false).DeleteAllForToolId(toolUpdate.Tool.ID);

                        //Tool Status
                        toolUpdate.ToolStatuses = null;
                        new Update.ToolStatusDb(dbConnection).DeleteAllForToolId(toolUpdate.Tool.ID);

                        //Issued Tool
                        var issuedToolDb = new Update.IssuedToolDb(dbConnection);
                        // The issue is read before it is deleted below, because a phantom is
                        // recognised by differing logging and tool IDs.
                        WcfIssuedTool previousIssuedTool = issuedToolDb.GetById(toolUpdate.Tool.ID);
                        bool wasPhantomTool = false;
                        if (previousIssuedTool != null && previousIssuedTool.LoggingToolId != previousIssuedTool.ToolId)
                        {
                            //replace the EventLog ToolID for the deleted tool
                            wasPhantomTool = true;
                        }

                        toolUpdate.IssuedTool = null;
                        new Update.IssuedToolDb(dbConnection).Delete(toolUpdate.Tool.ID);

                        //Compartment id
                        new Update.CompartmentDb(dbConnection, mUseDbIdentity, !mUseDbIdentity).RemoveToolFromCompartment(toolUpdate.Tool.ID); //Let SQL handle deleting parent and child needing to be defined at once when setting an ID to null

                        //Parent/Child relationships
                        //When deleting a parent tool, allow SQL to delete the child rows and replace the ParentToolID with the child tool ID.
                        toolUpdate.KitTools = null;
                        // A child row with segment -1 and no tray or position takes the tool out
                        // of any kit while the kit itself stays intact.
                        AddToToolsParentChild(new Update.ToolsParentChildDb(dbConnection, leaveKits: true), new WcfToolsParentChild(toolUpdate.Tool.ID, childId: null, locationGenericsId: null));  //Remove from Kits while leaving Kit intact

                        //IssuedKits
                        //Do not touch issued kits when the tool is pending deletion
                        if (mUseDbIdentity)
                        {
                            new Update.PendingUpdateDb(dbConnection).DeleteAllForToolId(toolUpdate.Tool.ID);
                            new Update.ToolsInProcessDb(dbConnection).DeleteByToolId(toolUpdate.Tool.ID);
                            new Update.ToolProcessHistoryDb(dbConnection).UpdateCompletionTimeByToolIdForActiveProcesses(toolUpdate.Tool.ID, logInfo.LogTime);
                        }

                        //AssignedEmployees
                        new Update.AssignedToolsDb(dbConnection).UpdateEmployeesAssignedToTool(toolUpdate.Tool.ID, new List<int>());

                        //Deactivate Tool
                        if (wasPhantomTool)
                        {
                            // Event log rows of the phantom are moved to its parent before the
                            // tool row is deleted, so the history is kept under the parent.
                            using (DbCommand command = DalFactory.GetDbCommand("UPDATE EventLog SET ToolID = @parentToolID WHERE ToolID = @phantomToolID", dbConnection))
                            {
                                command.Parameters.Add(DalFactory.GetDbParameter("@parentToolID", System.Data.SqlDbType.Int, previousIssuedTool.LoggingToolId));
                                command.Parameters.Add(DalFactory.GetDbParameter("@phantomToolID", System.Data.SqlDbType.Int, previousIssuedTool.ToolId));
                                command.ExecuteNonQuery();
                            }
                            toolDb.Delete(toolUpdate.Tool.ID);   //Delete the phantom tool because toolUpdate.Tool.Deactivated did not go through the delete and deactivate logic
                        }
                        else
                        {
                            toolDb.Deactivate(toolUpdate.Tool);
                        }
                    }
                    else
                    {
                        //Normal Tool Update
                        toolDb.Update(toolUpdate.Tool);

                        //When updating MasterToolID, delete Tool Maintenance - the Tool Maintenance will be recreated if the tool is reactivated
                        if (previousTool.MasterToolID != toolUpdate.Tool.MasterToolID)
                        {
                            // The maintenance rows that follow the old master are removed.
                            // CreateToolMaintenancesForToolSpecialCases then rebuilds them from
                            // the new master.
                            new Update.ToolMaintenanceDb(dbConnection, false).DeleteAllForToolId(toolUpdate.Tool.ID);
                        }
                    }
                }
            }
            // This batch runs only after the loop, so rows of new tools exist only at this point.
            // Associated rows are written later, in HandleAssociatedToolUpdates.
            if (toolInsertList.Count > 0)
            {
                toolDb.Add(toolInsertList);
            }
        }
        
        /// <summary>
        /// Updates any tables with foreign key constraints on the Tool table
        /// </summary>
        private void HandleAssociatedToolUpdates(DbConnection dbConnection, List<UpdateAndPrevious> updatesWithPrevious)
        {
            var toolDb = new Update.ToolsDb(dbConnection, mUseDbIdentity);
            foreach (var updateWithPrevious in updatesWithPrevious)
            {
                WcfToolUpdate toolUpdate = updateWithPrevious.Update;
                WcfTool previousTool = updateWithPrevious.Previous;
                int toolId = toolUpdate.Tool?.ID ?? toolUpdate.ToolID;

                // If both the update and the previous state are deactivated or missing, associated
                // data is skipped, except with DB identity, where it is always applied.
                if (toolUpdate.Tool?.Deactivated == false || previousTool?.Deactivated == false  //skip updating if a tool was deactivated, unless during AddNewimport
                    || mUseDbIdentity)  //or always do the update if we have DB identity (live updates vs import)
                {
                    //Tool Statuses
                    if (toolUpdate.ToolStatuses != null)
                    {
                        var statusDb = new Update.ToolStatusDb(dbConnection);
                        // Statuses are replaced as a whole set: every old row goes before the new
                        // ones are added.
                        statusDb.DeleteAllForToolId(toolId);
                        foreach (var status in toolUpdate.ToolStatuses)
                        {
                            statusDb.Add(status);
                        }
                    }

                    Update.ToolMaintenanceDb toolMaintenanceDb;
                    if (toolUpdate.ToolMaintenances != null)
                    {
                        toolMaintenanceDb = new Update.ToolMaintenanceDb(dbConnection, true); //copy non-master maintenation dates
                        foreach (var maintenance in toolUpdate.ToolMaintenances)
                        {
                            toolMaintenanceDb.Update(maintenance); //Only one per tool is allowed by the database
                        }
                    }

                    //Issued Tool
                    if (toolUpdate.UpdateIssuedTool)
                    {
                        var issuedToolDb = new Update.IssuedToolDb(dbConnection);
                        if (toolUpdate.IssuedTool == null)
                        {
                            // A null IssuedTool together with UpdateIssuedTool set means the issue
                            // is removed.
                            issuedToolDb.Delete(toolUpdate.ToolID);
                        }
                        else
                        {
                            WcfIssuedTool existingIssuedTool = issuedToolDb.GetById(toolUpdate.ToolID);
                            if (existingIssuedTool == null)
                            {
                                issuedToolDb.Add(toolUpdate.IssuedTool);
                            }
                            else
                            {
                                issuedToolDb.Update(toolUpdate.IssuedTool);
                            }
                        }
                    }

                    //Quantity
                    if (toolUpdate.QuantityUpdate.HasValue)
                    {
                        toolDb.UpdateQuantity(toolId, toolUpdate.QuantityUpdate.Value);
                    }

                    //Parent/Child Tool relationship
                    if (toolUpdate.KitTools != null)
                    {
                        //set the single parent to the list of children
                        var toolsParentChildDb = new Update.ToolsParentChildDb(dbConnection);
                        //removes old pocket assignments in the Pocket table for child tools originally associated with the tool we are updating here.
                        //prevents too many assignments when the same tool is re-associated with another tool
                        //Stored procedure already set the ParentToolID to -1 and PocketIdUpdate = null for the previous children when the update was generated in the InventoryManager
                        //When a child tool is deleted or if the child ParentToolID is explicitly set to -1 due to a change, SQL removes the pocket assignment.
                        //We determine which children are new by the existance of a previous entry
                        AddToToolsParentChild(toolsParentChildDb, new WcfToolsParentChild(toolId, childId: null, locationGenericsId: null));

                        foreach (var tpc in toolUpdate.KitTools)
                        {
                            tpc.ParentId = toolId; //Set the id to the column value and not the object to keep it DRY
                        }
                        // Every child is tied to toolId before the insert, whatever ParentId it
                        // carried before.
                        AddToToolsParentChild(toolsParentChildDb, toolUpdate.KitTools.ToList());
                    }

                    //Pocket - After toolsParentChild so we can check for a parent and not confuse a kit tray position for a pocket position.
                    if (toolUpdate.PocketIdUpdate.HasValue)
                    {
                        // -1 means the pocket is cleared and is stored as null.
                        toolDb.UpdatePocket(toolId, toolUpdate.PocketIdUpdate == -1 ? null : toolUpdate.PocketIdUpdate);
                    }

                    //Employee assignments
                    if (toolUpdate.AssignedEmployeeIds != null)
                    {
                        var assignedToolsDb = new Update.AssignedToolsDb(dbConnection);
                        // An empty list removes every assignment. Null leaves the assignments as
                        // they are.
                        assignedToolsDb.UpdateEmployeesAssignedToTool(toolId, toolUpdate.AssignedEmployeeIds.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Any write to the parent/child table sets ToolsParentChildModified, so callers can see
        /// that kit structure changed.
        /// </summary>
        private void AddToToolsParentChild(Update.ToolsParentChildDb tpcDb, WcfToolsParentChild item)
        {
            tpcDb.Add(item);
            ToolsParentChildModified = true;
        }
        private void AddToToolsParentChild(Update.ToolsParentChildDb tpcDb, List<WcfToolsParentChild> items)
        {
            tpcDb.Add(items);
            ToolsParentChildModified = true;
        }
    }
}
