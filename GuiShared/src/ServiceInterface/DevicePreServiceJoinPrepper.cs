/*
 * Prepares a device's local database before, during and after it joins a service. It empties
 * tables, moves rows whose ids are 100000 or above into the local id range, writes a placeholder
 * employee for the joining user, and moves a device's inventory location (and the rows that point
 * at it) to a new id. ClearTablesBeforeSync shares a common set of deletes, then branches into a
 * merge path that keeps the device's own data or a restore path that empties it. SyncPrep
 * renumbers in dependency order: default tools and their masters, then remaining master tools,
 * tools, issued tools, pockets with their ROIs, and finally compartments. DeviceRemap builds on
 * LocationRemap, calling it twice when the target id is already taken.
 */
using System;
using System.Data.Common;
using System.Linq;
using Common;
using Database;
using Database.Getters;
using Database.Update;
using Database.UserDefinedFields;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Holds no state of its own. Every method works only through the DbConnection passed in and
    /// creates its own getters and Db helpers on that connection, so calls can be made in any order
    /// the caller's workflow needs.
    /// </summary>
    public class DevicePreServiceJoinPrepper
    {
        /// <summary>
        /// Deletes every row from PendingUpdates and EventLog and touches nothing else.
        /// ClearTablesBeforeSync runs the same two deletes as part of its larger clear.
        /// </summary>
        public void PreClearOldServiceEventsAndUpdates(DbConnection dbConnection)
        {
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM PendingUpdates", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EventLog", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Renumbers device-side records so they fall into the local id range, and pairs each one
        /// with the service-side record it will map to. Default tools go first because each one may
        /// need its parent master tool renumbered before the pair can be built. Master tools still
        /// outside the local range are handled next, then tools, issued tools, pockets with their
        /// ROIs, and compartments. Every remap here is passed to DevicePartNumberSyncDb,
        /// DeviceToolSyncDb or CompartmentDeviceRemapper.
        /// </summary>
        public void SyncPrep(DbConnection dbConnection, int employeeId, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            var defaultToolGetter = new WcfDefaultToolGetter(dbConnection);
            var devicePartNumberSyncDb = new DevicePartNumberSyncDb(dbConnection, deviceLocationId, udfCache);
            // Collects the ids of the user-defined fields that target parts. Every
            // WcfMasterToolUpdate built below receives this array, in both the default-tool loop
            // and the master-tool loop.
            var availableUdfIds = udfCache.GetUserDefinedFieldCache(UserDefinedFieldTargets.Parts).Select(u => u.ID).ToArray();
            var masterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);
            var defaultTools = defaultToolGetter.FilterByNonLocalIdsAssignedToTools();
            // Groups the default tools by parent master id, so that every default tool sharing a
            // master can be found from any one of them when that master is renumbered.
            var defaultToolLookup = defaultTools.ToLookup(pr => pr.MasterIdDefault);
            foreach (var defaultToolNotSynced in defaultTools)
            {
                // The master is read fresh for each default tool, so its Id change below is made
                // on this iteration's object only.
                var parentMasterToolNotSynced = masterToolGetter.GetByPrimaryKey(defaultToolNotSynced.MasterIdDefault);
                // A master id of 100000 or more is treated as outside the local range and gets a
                // new local id. The other default tools under the same master are repointed in
                // memory to the new id. When their own turn comes, they look the master up by that
                // id and do not draw yet another one. For example, if A and B share master 100005
                // and A is processed first, B's MasterIdDefault becomes A's new master id. If that
                // id is below 100000, B skips this branch.
                if (parentMasterToolNotSynced.Id >= 100000)
                {
                    parentMasterToolNotSynced.Id = masterToolGetter.GetNextAvailableLocalId();
                    foreach (var parallelDefaultTool in defaultToolLookup[defaultToolNotSynced.MasterIdDefault])
                    {
                        if (parallelDefaultTool != defaultToolNotSynced)
                        {
                            Log.Write("Duplicate MasterIdDefaults found ... updating: Duplicate=" + parallelDefaultTool.LogInfo() + "; New Master=" + parentMasterToolNotSynced.LogInfo());
                            parallelDefaultTool.MasterIdDefault = parentMasterToolNotSynced.Id;
                        }
                    }
                }
                // Pairs the device's default tool with a service-side copy under a new local
                // default-tool id. The copy keeps the part number, description and issue behavior
                // and points at the possibly renumbered master. The master update carries empty
                // maintenance and certification arrays. Its kit template is an empty array only
                // when the master's issue behavior is Kit, and null otherwise.
                var syncInfoToUse = new WcfDevicePartNumberSyncInfo
                {
                    DeviceDefaultTool = defaultToolNotSynced,
                    ServiceDefaultTool = new WcfDefaultTool(defaultToolGetter.GetNextAvailableLocalId(), defaultToolNotSynced.PartNumber, defaultToolNotSynced.Description, parentMasterToolNotSynced.Id, defaultToolNotSynced.IssueBehavior),
                    MasterToolUpdate = new WcfMasterToolUpdate(parentMasterToolNotSynced, availableUdfIds)
                    {
                        MasterMaintenances = new WcfMasterMaintenance[0],
                        Certifications = new int[0],
                        KitTemplate = parentMasterToolNotSynced.IssueBehavior == IssueBehavior.Kit ? new WcfMasterToolParentChild[0] : null
                    }
                };

                devicePartNumberSyncDb.RemapDevicePartNumber(syncInfoToUse);
            }

            // Picks up master tools still assigned outside the local range after the default-tool
            // pass, such as masters with no default tool that needed renumbering above.
            var masterToolsNotSynced = masterToolGetter.FilterByNonLocalIdsAssignedToTools();

            foreach (var masterToolNotSynced in masterToolsNotSynced)
            {
                // The old id is kept because RemapMasterTool needs both the id the rows currently
                // use and the update object, which now carries the new local id.
                var oldId = masterToolNotSynced.Id;
                masterToolNotSynced.Id = masterToolGetter.GetNextAvailableLocalId();
                
                var mtu = new WcfMasterToolUpdate(masterToolNotSynced, availableUdfIds)
                {
                    MasterMaintenances = new WcfMasterMaintenance[0],
                    Certifications = new int[0],
                    KitTemplate = masterToolNotSynced.IssueBehavior == IssueBehavior.Kit
                        ? new WcfMasterToolParentChild[0]
                        : null
                };
                devicePartNumberSyncDb.RemapMasterTool(oldId, mtu);
            }

            // This helper is given the employeeId that SyncPrep also writes into IssuedTools
            // below.
            var deviceToolSyncDb = new DeviceToolSyncDb(dbConnection, employeeId, udfCache);

            // RemapTool is passed false here for each tool, whereas DeviceRemap passes true when
            // it remaps the device's own tool.
            var tools = deviceToolSyncDb.GetDownShiftSyncInfoForDevice();

            foreach (var tool in tools)
            {
                deviceToolSyncDb.RemapTool(tool, false);
            }

            // Has no WHERE clause, so every issued-tool row is assigned to the given employee and
            // loses its location, generic and work order.
            using (
                var dbCommand =
                    DalFactory.GetDbCommand(
                        @"Update IssuedTools SET
                EmployeeID = @newEmployeeId,
                LocationID = NULL,
                GenericID = NULL,
                WorkOrder = NULL", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newEmployeeId", System.Data.SqlDbType.Int, employeeId));
                dbCommand.ExecuteNonQuery();
            }

            var pocketGetter = new WcfPocketGetter(dbConnection);
            var roiGetter = new WcfRoiGetter(dbConnection);
            // Only pockets at the device's location are considered. pocketGetter above is kept
            // separately to hand out new pocket ids.
            var allPockets = new WcfPocketGetter(dbConnection).FilterByDeviceLocation(deviceLocationId);

            foreach (var pocket in allPockets)
            {
                // The local pocket and ROI ids are captured before the checks below change the Id
                // fields on the same Pocket and Roi objects. The sync data therefore carries both
                // the old and the new ids.
                var syncData = new WcfPocketSyncData
                {
                    LocalPocketID = pocket.ID,
                    Pocket = pocket,
                    LocalRoiID = pocket.ROIID,
                    Roi = roiGetter.GetByPocketId(pocket.ID)
                };

                // Same 100000 boundary as the master tools: a pocket at or above it gets the next
                // available local pocket id.
                if (syncData.Pocket.ID >= 100000)
                {
                    syncData.Pocket.ID = pocketGetter.GetNextAvailableLocalId();
                }

                // When the ROI is renumbered, the pocket's ROIID is moved with it so the pocket
                // still points at its ROI. LocalRoiID keeps the value read before the change.
                if (syncData.Roi.ID >= 100000)
                {
                    syncData.Roi.ID = roiGetter.GetNextAvailableLocalId();
                    syncData.Pocket.ROIID = syncData.Roi.ID;
                }

                deviceToolSyncDb.RemapPocket(syncData);
            }

            // Compartments are renumbered last, after the tools and pockets they sit alongside
            // have been moved.
            new CompartmentDeviceRemapper(dbConnection).RemapAllToLocalIdRange();
        }

        /// <summary>
        /// Writes a placeholder employee under the joining id, with "Temporary" as last and display
        /// name and the device location as home location. A new row is added when the id is
        /// unknown. Otherwise the existing row is updated with these same placeholder values, so
        /// calling this twice leaves one row.
        /// </summary>
        public void JoiningEmployeeOverwrite(DbConnection dbConnection, int joiningEmployeeId, int deviceLocationId)
        {
            var joiningEmployee = new WcfEmployee
            {
                Id = joiningEmployeeId,
                LastName = "Temporary",
                HomeLocationId = deviceLocationId,
                DisplayName = "Temporary"
            };

            var employeeDb = new EmployeeDb(dbConnection, false);

            if (employeeDb.GetById(joiningEmployeeId) == null)
            {
                employeeDb.Add(joiningEmployee);
            }
            else
            {
                employeeDb.Update(joiningEmployee);
            }
        }

        /// <summary>
        /// Empties the configuration, security, reporting, maintenance and audit tables on every
        /// call. merging then decides whether the device's own employees, locations, tools and
        /// devices are trimmed (merge) or emptied (restore). Link tables are deleted before the
        /// tables they point into, for example ToolMaintenance and MasterMaintenance before
        /// MaintenanceTypes, ToolStatus before StatusTypes, Categories_MasterTools before
        /// Categories and ScheduledReports before Reports. User-defined fields, units,
        /// verifications and templates are removed only after the branch, once both paths have
        /// dropped the master-tool rows or columns that refer to them.
        /// </summary>
        public void ClearTablesBeforeSync(DbConnection dbConnection, int joiningEmployeeId, string deviceSerialNumber, int deviceLocationId, bool merging, IUserDefinedFieldCacheProvider udfCache)
        {
            var serviceParametersDb = new ServiceParametersDb(dbConnection);

            // The known employee count is reset to 0 because the employee tables are cleared or
            // trimmed below.
            // serviceParametersDb.UpdateSingleParameter(ParameterNamesService.KnownEmployeeCount, null, null, 0); (no such stored name: ServiceParametersDb throws for any name it does not list)

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Automations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AssignedTools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM WorkOrderWhiteList", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            //Audits need to be deleted in reverse order of creation
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AuditTypes_Locations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AuditTypes_MaintenanceTypes", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AuditTypes_StatusTypes", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }


            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AuditTypes", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // Parent/child links for master tools and tools go before any master tool or tool rows
            // are touched by the branch below. The restore path deletes ToolsParentChild again,
            // which finds no rows by then.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MasterToolsParentChild", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ToolsParentChild", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM PendingUpdates", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EventLog", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // The employee and group profile links, group membership and ProfilesGranting are
            // cleared here, ahead of Profiles and, further down, Groups.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Locations_Profiles", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Groups_Locations_Profiles", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Groups", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EmployeeCertifications", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationsContacts", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationsFavorites", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationTemplates_Generics", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MasterTools_Certifications", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ProfilesGranting", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Profiles", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EmployeePins", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Badges", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ToolMaintenance", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MasterMaintenance", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MaintenanceTypes", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // Issued tools are detached from their generics before LocationGenerics is emptied, so
            // no issued-tool row still references a deleted generic.
            using (var dbCommand = DalFactory.GetDbCommand("UPDATE IssuedTools Set GenericId = NULL", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationGenerics", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }


            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Notifications", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ScheduledReports", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Reports", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Groups", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ToolStatus", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM StatusTypes", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Certifications", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Configs", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EmployeeDefaultCustomizations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationDefaultCustomizations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Customizations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MasterToolsData", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ToolQuantityMonitors", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM IssueRules", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Categories_MasterTools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Categories", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM CompartmentEvents", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }


            // Merge keeps the joining employee, the device with this serial and the device
            // location's subtree. Restore empties those tables outright.
            if (merging)
            {
                ClearTablesMerge(dbConnection, joiningEmployeeId, deviceSerialNumber, deviceLocationId);
            }
            else
            {
                ClearTablesRestore(dbConnection);
            }

            // The field definitions are deleted and the fields themselves dropped before the cache
            // is refreshed, so a refreshed cache lists none of them. With a null udfCache the
            // refresh is skipped.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM UserDefinedFields", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            UdfExtensions.DropAllUserDefinedFields(dbConnection);

            udfCache?.RefreshCache(dbConnection);

            // Verifications and Units are removed only now because the branch above either nulled
            // the MasterTools columns that point at them (merge) or deleted MasterTools outright
            // (restore).
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Verifications", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Units", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // LocationTemplates goes after LocationTemplates_Generics, which was emptied earlier.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationTemplates", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocalFileServers", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM CustomText", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM FileTransferRequests", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Shifts", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
        }
         
        /// <summary>
        /// Trims the device database down to the joining employee, the device with the given
        /// serial, the device location's subtree and the tools at that device location. Master and
        /// default tools at or above 100000 are deleted here; lower ids are kept.
        /// </summary>
        private void ClearTablesMerge(DbConnection dbConnection, int joiningEmployeeId, string deviceSerialNumber, int deviceLocationId)
        {
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Employees WHERE ID <> @joiningEmployeeId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@joiningEmployeeId", System.Data.SqlDbType.Int, joiningEmployeeId));
                dbCommand.ExecuteNonQuery();
            }

            // Keeps only closure rows whose ancestor and descendant both lie under
            // deviceLocationId. With a chain R > D > S and deviceLocationId D, the set is the
            // descendants of D. Row (D,S) stays, while (R,S) and (R,D) go because R is not in the
            // set.
            using (
                var dbCommand = DalFactory.GetDbCommand(
                    @"DELETE FROM LocationsClosure
                WHERE Descendant NOT IN(SELECT Descendant FROM LocationsClosure WHERE Ancestor = @deviceLocationId)
                OR Ancestor NOT IN(SELECT Descendant FROM LocationsCLosure WHERE Ancestor = @deviceLocationId)",
                    dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@deviceLocationId", System.Data.SqlDbType.Int, deviceLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Devices WHERE SerialNumber <> @deviceSerialNumber", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@deviceSerialNumber", System.Data.SqlDbType.NChar, deviceSerialNumber));
                dbCommand.ExecuteNonQuery();
            }

            // Tags with no tool are deleted. Tags still tied to a tool are kept with the tools
            // below.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Tags WHERE ToolID IS NULL", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // Clears the unit and verification references on master tools so that Units and
            // Verifications can be emptied after this method returns.
            using (var dbCommand = DalFactory.GetDbCommand("UPDATE MasterTools SET IssueUnit = NULL, ReturnVerify = NULL, IssueVerify = NULL", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            // Default tools are deleted before master tools because they refer to a master through
            // MasterIdDefault.
            using (var dbCommand = DalFactory.GetDbCommand(string.Format("DELETE FROM DefaultTools WHERE ID >= {0}", 100000), dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand(string.Format("DELETE FROM MasterTools  WHERE ID >= {0}", 100000), dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            // Removes deactivated tools and tools that belong to any other device location,
            // leaving the ones at this device.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Tools WHERE Deactivated = 1", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Tools WHERE DeviceLocationID <> @deviceLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@deviceLocationId", System.Data.SqlDbType.Int, deviceLocationId));
                dbCommand.ExecuteNonQuery();
            }
            // Depends on the trimmed closure above: a location survives only if it still has its
            // depth-0 self row, meaning it lies in the device location's subtree.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Locations WHERE ID NOT IN (SELECT Ancestor FROM LocationsClosure WHERE Depth = 0)", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            // After serving as the filter, the closure table is emptied entirely.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationsClosure", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Locations Where Deactivated = 1", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empties the device's own tables completely for a restore. Rows that point at others are
        /// cleared first: compartments, issued tools and tags before devices and tools, pocket
        /// signatures before pockets, pockets before ROIs, default tools before master tools, and
        /// closure rows and batteries before locations.
        /// </summary>
        private void ClearTablesRestore(DbConnection dbConnection)
        {
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Compartments", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM IssuedTools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Tags", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Devices", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ToolsParentChild", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Tools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Pallets", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM PocketSignatures", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Pockets", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM ROIs", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM DefaultTools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM MasterTools", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Employees", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationsClosure", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Batteries", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Locations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM DrawerData", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves a location to a new id by inserting a copy under the new id and repointing
        /// references from the old id. Some link tables are emptied, the location subtree is
        /// remapped, and then the old row is deleted. oldLocationId must exist and newLocationId
        /// must be free. Otherwise an Exception with no message is thrown, and the reason goes only
        /// to the log. Identical ids are logged and ignored before any database read.
        /// </summary>
        public void LocationRemap(DbConnection dbConnection, int oldLocationId, int newLocationId)
        {
            Log.Write($"Remapping location from {oldLocationId} to {newLocationId}");
            var locationDb = new LocationDb(dbConnection, false);
            var locationGetter = new WcfLocationGetter(dbConnection);

            if (oldLocationId == newLocationId)
            {
                Log.Write($"Ignoring remap request with identical old and new location ids of {oldLocationId}");
                return;
            }

            var oldLocation = locationGetter.GetByPrimaryKey(oldLocationId);

            if (oldLocation == null)
            {
                Log.Write(Common.Log.Type.Error, $"Requested remap oldLocationId {oldLocationId} did not exist");
                throw new Exception();
            }

            var existingLocation = locationGetter.GetByPrimaryKey(newLocationId);

            if (existingLocation != null)
            {
                Log.Write("Requested new location id already exists, must remap it prior to completing remap");
                throw new Exception();
            }

            // The old row's CustomerID is nulled first. The object read above still holds the
            // original value, so the copy added under the new id keeps it, and the two rows never
            // carry the same CustomerID at once.
            using (var dbCommand = DalFactory.GetDbCommand("Update Locations SET CustomerID = NULL WHERE ID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            oldLocation.Id = newLocationId;

            locationDb.Add(oldLocation);

            var deviceDb = new DeviceDb(dbConnection);

            var deviceGetter = new WcfDeviceGetter(dbConnection);
            // Only when a device uses the old location as its inventory location are the device,
            // its tools' DeviceLocationID, pockets, compartments and pallets moved to the new id.
            var device = deviceGetter.GetByInventoryLocationId(oldLocationId);

            if(device != null)
            {
                device.InventoryLocationId = newLocationId;
                deviceDb.Update(device);

                using (var dbCommand = DalFactory.GetDbCommand("Update Tools SET DeviceLocationID = @newLocationId WHERE DeviceLocationID = @oldLocationId", dbConnection))
                {
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                    dbCommand.ExecuteNonQuery();
                }

                using (var dbCommand = DalFactory.GetDbCommand("Update Pockets SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
                {
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                    dbCommand.ExecuteNonQuery();
                }

                using (var dbCommand = DalFactory.GetDbCommand("Update Compartments SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
                {
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                    dbCommand.ExecuteNonQuery();
                }

                using (var dbCommand = DalFactory.GetDbCommand("Update Pallets SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
                {
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                    dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                    dbCommand.ExecuteNonQuery();
                }
            }

            var configDb = new ConfigDb(dbConnection);

            // The config is keyed by location id, so it is deleted under the old id and re-added
            // under the new one rather than updated in place.
            var config = new WcfConfigGetter(dbConnection).GetByPrimaryKey(oldLocationId);

            if (config != null)
            {
                configDb.Delete(oldLocationId);
                config.LocationId = newLocationId;
                configDb.Add(config);
            }

            // References that can point at any location, not only a device's, are moved for every
            // call.
            using (var dbCommand = DalFactory.GetDbCommand("Update IssuedTools SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update Tools SET HomeLocationID = @newLocationId WHERE HomeLocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update Employees SET HomeLocationID = @newLocationId WHERE HomeLocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update Groups SET HomeLocationID = @newLocationId WHERE HomeLocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update LocationsContacts SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update Batteries SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("Update PendingUpdates SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("UPDATE ToolQuantityMonitors SET LocationID = @newLocationID WHERE LocationID = @oldLocationID", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationID", System.Data.SqlDbType.Int, newLocationId));
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationID", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }


            // These link tables and EventLog are emptied entirely, not just the rows for the old
            // location.
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Locations_Profiles", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Groups_Locations_Profiles", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM AuditTypes_Locations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationDefaultCustomizations", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM LocationsFavorites", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM EventLog", dbConnection))
            {
                dbCommand.ExecuteNonQuery();
            }
            // The subtree is remapped while the old row still exists. The old location is removed
            // only afterwards.
            new LocationTreeDb(dbConnection).RemapSubTree(oldLocationId, newLocationId);

            using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Locations WHERE ID = @oldLocationId", dbConnection))
            {
                dbCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", System.Data.SqlDbType.Int, oldLocationId));
                dbCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks up the device by serial; if it is missing, the error is logged and nothing
        /// changes. Optionally, it gives the device a new serial. It moves the device's inventory
        /// location to newLocationId, then repoints the device's tool to that location and remaps
        /// it to newToolId. Finally it clears CustomerId on the new location, which LocationRemap
        /// copied from the old row.
        /// </summary>
        public void DeviceRemap(DbConnection dbConnection, string deviceSerialNumber, int newLocationId, int newToolId, string newDeviceSerialNumber, int employeeId, IUserDefinedFieldCacheProvider udfCache)
        {
            var deviceDb = new DeviceDb(dbConnection);
            var locationDb = new LocationDb(dbConnection, false);
            var locationGetter = new WcfLocationGetter(dbConnection);


            var deviceGetter = new WcfDeviceGetter(dbConnection);
            var device = deviceGetter.GetByPrimaryKey(deviceSerialNumber);
            if (device == null)
            {
                Common.Log.Write(Common.Log.Type.Error, "No device entry found for provided serial number " + deviceSerialNumber + ".");
                return;
            }
            
            // A null new serial, or one equal to the current serial, skips the rename. A different
            // serial empties Devices and re-adds this device under it. The device serial parameter
            // is updated, and the inventory location's name is set to that serial with its
            // CustomerId cleared.
            if (newDeviceSerialNumber != null && !string.Equals(newDeviceSerialNumber, device.SerialNumber))
            {
                using (var dbCommand = DalFactory.GetDbCommand("DELETE FROM Devices", dbConnection))
                {
                    dbCommand.ExecuteNonQuery();
                }

                device.SerialNumber = newDeviceSerialNumber;
                deviceDb.Add(device);

                var deviceParametersDb = new DeviceParametersDb(dbConnection);
                deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.SerialNumber, newDeviceSerialNumber);

                var serialLocation = locationGetter.GetByPrimaryKey(device.InventoryLocationId);
                serialLocation.Name = newDeviceSerialNumber;
                serialLocation.CustomerId = null;
                locationDb.Update(serialLocation);
            }
            if (device.InventoryLocationId == newLocationId)
            {
                Log.Write("Device location id already matches new location id, no remap required");
            }
            else
            {
                // LocationRemap refuses an id that is already used, so any location occupying
                // newLocationId is first moved to the next free id. For example, with the device
                // at 5 and location 7 already present, 7 moves to the id GetNextAvailableId
                // returns, then 5 moves to 7.
                if (locationGetter.GetByPrimaryKey(newLocationId) != null)
                {
                    var availableId = locationDb.GetNextAvailableId();
                    LocationRemap(dbConnection, newLocationId, availableId);
                }

                LocationRemap(dbConnection, device.InventoryLocationId, newLocationId);
            }

            // The device is read again by its current serial, which may be the new one, because
            // the rename and LocationRemap have changed the stored row. The device must have a
            // ToolId here, as .Value on a null Nullable throws.
            var updatedDevice = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(device.SerialNumber);
            var toolGetter = new WcfToolGetter(dbConnection);
            var toolToRemap = toolGetter.GetByPrimaryKey(updatedDevice.ToolId.Value);

            toolToRemap.HomeLocationID = newLocationId;
            new ToolsDb(dbConnection, false ).Update(toolToRemap);

            // Tool refers to the same object as toolToRemap. Setting Tool.ID to newToolId below
            // leaves ToolID holding the tool's current id, so the update carries both old and new
            // ids.
            var toolUpdateToSend = new WcfToolUpdate
            {
                ToolID = toolToRemap.ID,
                Tool = toolToRemap
            };

            toolUpdateToSend.Tool.ID = newToolId;


            var deviceToolSyncDb = new DeviceToolSyncDb(dbConnection, employeeId, udfCache);

            deviceToolSyncDb.RemapTool(toolUpdateToSend, true);

            // Clears the CustomerId that LocationRemap carried over from the old location row onto
            // the new one.
            var updatedLocation = locationGetter.GetByPrimaryKey(newLocationId);
            updatedLocation.CustomerId = null;
            locationDb.Update(updatedLocation);
        }

        /// <summary>
        /// Sets the home location of the tool tied to the device at deviceLocationId to the
        /// location returned by GetByChildLocationId for the device's inventory location. A device
        /// must exist for that location and have a ToolId, or the member access or .Value throws.
        /// </summary>
        public void DeviceToolFixupPostJoin(DbConnection dbConnection, int deviceLocationId)
        {
            var deviceResult = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(deviceLocationId);

            var tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(deviceResult.ToolId.Value);
            var location = new WcfLocationGetter(dbConnection).GetByChildLocationId(deviceResult.InventoryLocationId);
            var locationId = location.Id;

            tool.HomeLocationID = locationId;
            new ToolsDb(dbConnection, false).Update(tool);
        }
    }
}
