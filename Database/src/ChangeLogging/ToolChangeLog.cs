/*
 * Builds event-log records that describe how a tool changed, by comparing an incoming update with
 * the tool's previous state; the logs are returned to the caller, while lookups along the way read
 * the database through info.DbConnection. The WcfToolChangeUpdate extension is the entry point. It
 * settles one home location and its parent logging id, and passes them to every builder it calls.
 * Core tool fields go to the WcfTool overload, and issued-tool changes go to CreateIssuedToolLogs,
 * which recurses into durable kit children. Status, maintenance, kit, pocket, assignment and
 * pre-built logs are gathered in that order. A second small class logs a master tool swap for a
 * single tool instance.
 */
using Database.Getters;
using Database.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging {
    /// <summary>
    /// Groups the change-log builders for tools. Each method returns a new list and leaves the
    /// inputs as they are.
    /// </summary>
    public static class ToolChangeLogger {
        /// <summary>
        /// Gathers every log for one tool update in a fixed order: core tool fields, statuses,
        /// maintenances, kit children, issued tool, pocket id, employee assignments, then included
        /// logs.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfToolChangeUpdate update, WcfToolUpdate previousTool, Func<int?, int?> parentLoggingIdGetter, LogInfo info, EventLogInfo eventLogInfo, IUserDefinedFieldCacheProvider userDefinedFieldCache) {
            // Without a supplied getter, a cached one is built from the location tree. It is used
            // only to find the parent logging id of the issued tool's work location further down.
            if(parentLoggingIdGetter is null) {
                parentLoggingIdGetter = new LocationTreeDb(info.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();
            }
            List<WcfEventLog> logs = new List<WcfEventLog>();
            // The home location comes from the tool change when there is one. Otherwise the stored
            // tool is loaded by update.Id and its HomeLocationID is used.
            int homeLocationId = update.ToolChange?.HomeLocationID ?? new WcfToolGetter(info.DbConnection).GetByPrimaryKey(update.Id).HomeLocationID;
            var inv = new WcfDeviceGetter(info.DbConnection).GetByToolId(update.Id);
            // If the tool is also a device with an inventory entry, that inventory location
            // replaces the home location. Every log built below then uses it.
            if(inv != null) {
                homeLocationId = inv.InventoryLocationId;
            }
            // The parent logging id is worked out once from the final home location and shared by
            // all builders.
            int toolHomeParentId = new LocationTreeDb(info.DbConnection).GetParentLocationLoggingForLocationId(homeLocationId);
            if(update.ToolChange != null) {
                // previousTool may be null here. The WcfTool overload then logs the tool as added.
                logs.AddRange(update.ToolChange.LogChanges(previousTool?.Tool, toolHomeParentId, info));
            }
            // ToolStatusChanges is iterated without a null check, so callers must always supply a
            // collection, even an empty one.
            foreach(var su in update.ToolStatusChanges) {
                string note = null;

                // Three reasons, all about another user's issued tool, add a declined-confirmation
                // log and set a localized note. This happens only when the same update also
                // returns a positive quantity of the issued tool.
                switch((StatusLogReasons)su.LogReason) {
                case StatusLogReasons.OtherUserIssueReturn:
                    if(update.IssuedToolChange != null && update.IssuedToolChange.QuantityToReturn > 0) {
                        logs.Add(ToolConfirmationLogBuilder.ReturnOthersToolDeclined(eventLogInfo, info.LogTime, update.IssuedToolChange.EmployeeId, su.ToolStatus.ToolID, homeLocationId, null, update.IssuedToolChange.IssuedTool.LocationId, update.IssuedToolChange.IssuedTool.GenericId, update.IssuedToolChange.IssuedTool.WorkOrder));
                        note = EnumStrings.LogActions_OtherUserToolReturnDeclined;
                    }
                    break;
                case StatusLogReasons.OtherUserToolInfo:
                    if(update.IssuedToolChange != null && update.IssuedToolChange.QuantityToReturn > 0) {
                        logs.Add(ToolConfirmationLogBuilder.ToolInfoConfirmDeclined(eventLogInfo, info.LogTime, update.IssuedToolChange.EmployeeId, su.ToolStatus.ToolID, homeLocationId, null, update.IssuedToolChange.IssuedTool.LocationId, update.IssuedToolChange.IssuedTool.GenericId, update.IssuedToolChange.IssuedTool.WorkOrder));
                        note = EnumStrings.LogActions_ConfirmToolInfoDeclined;
                    }
                    break;
                case StatusLogReasons.OtherUserIssueConfirmation:
                    if(update.IssuedToolChange != null && update.IssuedToolChange.QuantityToReturn > 0) {
                        logs.Add(ToolConfirmationLogBuilder.ToolScanConfirmDeclined(eventLogInfo, info.LogTime, update.IssuedToolChange.EmployeeId, su.ToolStatus.ToolID, homeLocationId, null, update.IssuedToolChange.IssuedTool.LocationId, update.IssuedToolChange.IssuedTool.GenericId, update.IssuedToolChange.IssuedTool.WorkOrder));
                        note = EnumStrings.LogActions_ConfirmToolScanDeclined;
                    }
                    break;
                // None and any unlisted reason add no extra log, and leave the note to come from
                // the status data.
                case StatusLogReasons.None:
                default:
                    // Nothing special needs to be done here
                    break;
                }

                // A declined note takes precedence. Otherwise the status's own notes are used, or
                // null when the status or its data has none.
                if(string.IsNullOrWhiteSpace(note)) {
                    note = su.ToolStatus?.Data?.Notes;
                }

                // A clearing change logs a deletion. Other changes are matched by StatusID against
                // the previous statuses: a match is logged as modified, and no match as added.
                if(su.Clearing) {
                    logs.Add(ToolStatusLogBuilder.Deleted(info.EmployeeId, su.EmployeeId, su.ToolStatus.ToolID, homeLocationId, toolHomeParentId, su.ToolStatus.StatusID, eventLogInfo, info.LogTime, note));
                }
                else {
                    var prevToolStatus = previousTool.ToolStatuses.FirstOrDefault(ts => ts.StatusID == su.ToolStatus.StatusID);
                    if(prevToolStatus != null) {
                        logs.Add(ToolStatusLogBuilder.Modified(info.EmployeeId, su.EmployeeId, su.ToolStatus.ToolID, homeLocationId, toolHomeParentId, su.ToolStatus.StatusID, eventLogInfo, info.LogTime, note));
                    }
                    else {
                        logs.Add(ToolStatusLogBuilder.Added(info.EmployeeId, su.EmployeeId, su.ToolStatus.ToolID, homeLocationId, toolHomeParentId, su.ToolStatus.StatusID, eventLogInfo, info.LogTime, note));
                    }
                }
            }

            foreach(WcfToolMaintenance tm in update.ToolMaintenanceChanges) {
                // First throws when nothing matches, so every maintenance change must have a
                // previous maintenance that satisfies IdMatch.
                WcfToolMaintenance prevToolMaintenance = previousTool.ToolMaintenances.First(m => m.IdMatch(tm));
                logs.AddRange(tm.LogChanges(prevToolMaintenance, homeLocationId, toolHomeParentId, info));
            }

            // When this update deactivates the tool, the kit logger is given an empty array
            // instead of update.KitTools. A null KitTools without deactivation skips kit logging
            // entirely.
            WcfToolsParentChild[] updatedKitTools = (update.ToolChange?.Deactivated) == true ? new WcfToolsParentChild[0] : update.KitTools;

            if(updatedKitTools != null) {
                // Kit parent/child changes are added to the logs this method returns.
                logs.AddRange(ToolParentChildChangeLogger.LogChanges(updatedKitTools, previousTool, homeLocationId, toolHomeParentId, info));
            }

            if(update.IssuedToolChange != null) {
                // The issued tool's location is passed through parentLoggingIdGetter to get the
                // work-location parent id for the issued logs.
                logs.AddRange(CreateIssuedToolLogs(update.Id, update.IssuedToolChange, previousTool.IssuedTool, homeLocationId, toolHomeParentId, parentLoggingIdGetter(update.IssuedToolChange.IssuedTool.LocationId), info, eventLogInfo, userDefinedFieldCache));
            }

            // The pattern match logs only when PocketIdUpdate has a value. The previous pocket is
            // null when there is no previous tool.
            if(update.PocketIdUpdate is int pocketId) {
                logs.Add(ToolLogBuilder.PocketIdChanged(info.LogTime, info.EmployeeId, update.Id, previousTool?.Tool.PocketID, pocketId, homeLocationId, toolHomeParentId, eventLogInfo.SessionID, eventLogInfo.DeviceLocationId));
            }

            // Each added employee id gets its own assignment log, and each removed id below gets
            // its own removal log.
            if(update.AssignedEmployeeAdds != null) {
                foreach(int id in update.AssignedEmployeeAdds) {
                    logs.Add(AssignedToolLogBuilder.EmployeeAssigned(info.LogTime, info.EmployeeId, id, update.Id, homeLocationId, toolHomeParentId));
                }
            }

            if(update.AssignedEmployeeRemoves != null) {
                foreach(int id in update.AssignedEmployeeRemoves) {
                    logs.Add(AssignedToolLogBuilder.EmployeeRemoved(info.LogTime, info.EmployeeId, id, update.Id, homeLocationId, toolHomeParentId));
                }
            }

            // Pre-built logs from the update are appended last, as they are.
            if(update.IncludedEventLogs != null) {
                logs.AddRange(update.IncludedEventLogs);
            }

            return logs;
        }

        /// <summary>
        /// master is passed in only by the kit recursion, so a child's master tool, already loaded,
        /// is not fetched again.
        /// </summary>
        private static List<WcfEventLog> CreateIssuedToolLogs(int toolId, WcfIssuedToolUpdate issuedUpdate, WcfIssuedTool prevIssued, int toolHomeLocationId, int toolHomeParentId, int? workLocationLookup, LogInfo info, EventLogInfo eventLogInfo, IUserDefinedFieldCacheProvider userDefinedFieldCache, WcfMasterTool master = null) {
            List<WcfEventLog> logs = new List<WcfEventLog>();

            // An admin override issue writes two Added logs, the flagged one first, then the
            // normal one.
            if(issuedUpdate.QuantityToIssue > 0) {
                // This if isn't needed if user updater does the correct checks, but to be safe leaving it here
                if(issuedUpdate.IsAdminOverride) {
                    logs.Add(IssuedToolLogBuilder.Added(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, issuedUpdate.QuantityToIssue, eventLogInfo?.SessionID, eventLogInfo.DeviceLocationId, true));
                }
                logs.Add(IssuedToolLogBuilder.Added(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, issuedUpdate.QuantityToIssue, eventLogInfo?.SessionID, eventLogInfo.DeviceLocationId));

                // Any bad status alerts that have been confirmed, that didn't cause issue to be scanned on should be logged here as well
                List<WcfToolStatus> statuses = new WcfToolStatusGetter(info.DbConnection).FilterByAlertedStatusAndToolId(toolId);
                // Each alerted status of the tool is logged as a bad status under the issuing
                // employee (issuedUpdate.EmployeeId), not the acting employee.
                foreach(WcfToolStatus ts in statuses) {
                    logs.Add(IssuedToolLogBuilder.BadStatus(info.LogTime, issuedUpdate.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, eventLogInfo?.SessionID, eventLogInfo.DeviceLocationId, ts.StatusID));
                }
            }


            // The previous quantity is the stored issued quantity, or the quantity issued in this
            // same update when there is no previous record. For example, issuing 3 and returning 3
            // with no earlier record reports 3 as previous.
            if(issuedUpdate.QuantityToReturn > 0) {
                // This if isn't needed if user updater does the correct checks, but to be safe leaving it here
                if(issuedUpdate.IsAdminOverride) {
                    logs.Add(IssuedToolLogBuilder.Returned(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, issuedUpdate.QuantityToReturn, prevIssued?.Quantity ?? issuedUpdate.QuantityToIssue, eventLogInfo?.SessionID, eventLogInfo.DeviceLocationId, true));
                }
                logs.Add(IssuedToolLogBuilder.Returned(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, issuedUpdate.QuantityToReturn, prevIssued?.Quantity ?? issuedUpdate.QuantityToIssue, eventLogInfo?.SessionID, eventLogInfo.DeviceLocationId));
            }

            // With neither an issue nor a return, the update is a pure edit and is compared field
            // by field against prevIssued, so a previous record is expected here.
            if(issuedUpdate.QuantityToIssue == 0 && issuedUpdate.QuantityToReturn == 0) {
                // A location change is logged as a removal of the old record followed by an
                // addition of the new one. Employee changes below use the same pair.
                if(issuedUpdate.IssuedTool.LocationId != prevIssued.LocationId) {
                    logs.Add(IssuedToolLogBuilder.LocationRemoved(info.LogTime, info.EmployeeId, prevIssued, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                    logs.Add(IssuedToolLogBuilder.LocationAdded(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                }
                if(issuedUpdate.IssuedTool.EmployeeId != prevIssued.EmployeeId) {
                    logs.Add(IssuedToolLogBuilder.EmployeeRemoved(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, prevIssued.EmployeeId));
                    logs.Add(IssuedToolLogBuilder.EmployeeAdded(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                }

                // A removal is logged only if a generic existed before, and an addition only if
                // one exists now. Going from null to a value gives one added log.
                if(issuedUpdate.IssuedTool.GenericId != prevIssued.GenericId) {
                    if(prevIssued.GenericId != null) {
                        logs.Add(IssuedToolLogBuilder.GenericRemoved(info.LogTime, info.EmployeeId, prevIssued, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                    }
                    if(issuedUpdate.IssuedTool.GenericId != null) {
                        logs.Add(IssuedToolLogBuilder.GenericAdded(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                    }
                }

                // Only the change from in transit to not in transit is logged. Entering transit
                // produces no log.
                if(issuedUpdate.IssuedTool.InTransit == false && prevIssued.InTransit == true) {
                    logs.Add(IssuedToolLogBuilder.InTransitDisabled(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup));
                }

                if(issuedUpdate.IssuedTool.IssuedTime != prevIssued.IssuedTime) {
                    logs.Add(IssuedToolLogBuilder.IssuedTimeChanged(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, prevIssued.IssuedTime));
                }

                if(issuedUpdate.IssuedTool.Quantity != prevIssued.Quantity) {
                    logs.Add(IssuedToolLogBuilder.QuantityChanged(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, prevIssued.Quantity));
                }

                if(issuedUpdate.IssuedTool.WorkOrder != prevIssued.WorkOrder) {
                    logs.Add(IssuedToolLogBuilder.WorkOrderChanged(info.LogTime, info.EmployeeId, issuedUpdate.IssuedTool, toolHomeLocationId, toolHomeParentId, workLocationLookup, prevIssued.WorkOrder));
                }
            }

            Getters.WcfMasterToolGetter masterGetter = new Getters.WcfMasterToolGetter(info.DbConnection, userDefinedFieldCache);
            // getter results are not null-checked; master must resolve for toolId, since its
            // IssueBehavior is read next.
            master = master ?? masterGetter.GetByToolId(toolId);

            // Child events are produced only for kits whose master tool asks for them.
            if(master.IssueBehavior == IssueBehavior.Kit && master.RecordChildEvents) {
                var toolIds = new ToolsParentChildDb(info.DbConnection).GetChildIdListForParentId(toolId);

                toolIds.ForEach(childId => {
                    WcfMasterTool childTool = masterGetter.GetByToolId(childId);
                    // Only durable children are logged, and only those with no issued record of
                    // their own. A child that is already issued is skipped.
                    if(IssueBehaviorHelper.IsDurable(childTool.IssueBehavior)) {
                        var previousChild = new IssuedToolDb(info.DbConnection).GetById(childId);
                        if(previousChild == null) {
                            // Don't do these logs for ToolConfirmationLogs, since the children haven't been returned, and in fact they won't be in the Issued Tools Table at all on the device.
                            WcfIssuedToolUpdate issuedUpdate2 = new WcfIssuedToolUpdate(
                                new WcfIssuedTool {
                                    ToolId = childId,
                                    LoggingToolId = childId,
                                    IssueBehavior = childTool.IssueBehavior,
                                    EmployeeId = issuedUpdate.EmployeeId,
                                    LocationId = issuedUpdate.IssuedTool.LocationId,
                                    GenericId = issuedUpdate.IssuedTool.GenericId,
                                    WorkOrder = issuedUpdate.IssuedTool.WorkOrder,
                                    IssuedTime = info.LogTime,
                                    InTransit = issuedUpdate.IssuedTool.InTransit,
                                    Quantity = 1,
                                },
                                issuedUpdate.EmployeeId,
                                issuedUpdate.QuantityToIssue,
                                issuedUpdate.QuantityToReturn,
                                false
                            );
                            // Both child records use info.LogTime as issued time and a quantity of
                            // 1. In the edit path, therefore, no issued-time or quantity change is
                            // logged for children. The previous child record is null when the
                            // parent had none.
                            WcfIssuedTool previousChildRecord = prevIssued == null ? null : new WcfIssuedTool {
                                ToolId = childId,
                                LoggingToolId = childId,
                                IssueBehavior = childTool.IssueBehavior,
                                EmployeeId = prevIssued.EmployeeId,
                                LocationId = prevIssued.LocationId,
                                GenericId = prevIssued.GenericId,
                                WorkOrder = prevIssued.WorkOrder,
                                IssuedTime = info.LogTime,
                                InTransit = prevIssued.InTransit,
                                Quantity = 1,
                            };
                            // Each child is logged as one unit issued to the same employee,
                            // location, generic and work order, but with the parent's issue and
                            // return quantities and a previous record for the child built from
                            // the parent's previous record, and without admin override. The
                            // recursion also walks the child's own kit children.
                            logs.AddRange(CreateIssuedToolLogs(childId, issuedUpdate2, previousChildRecord, toolHomeLocationId, toolHomeParentId, workLocationLookup, info, eventLogInfo, userDefinedFieldCache, childTool));
                        }
                    }
                });
            }

            return logs;
        }



        /// <summary>
        /// Compares one tool with its previous version and logs each field that differs. Every log
        /// carries the tool's new home location and the given parent location id.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfTool update, WcfTool old, int parentLocationId, LogInfo info) {
            var logs = new List<WcfEventLog>();

            // For a new tool, an added log is written, and the comparison then runs against new
            // WcfTool(update.ID). Any field that differs from what that constructor leaves is also
            // logged as a change.
            if(old is null) {
                logs.Add(ToolLogBuilder.Added(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, parentLocationId));
                old = new WcfTool(update.ID);
            }
            // Only transitions are logged. A tool that stays deactivated or stays active adds
            // nothing.
            if(update.Deactivated && !old.Deactivated) {
                logs.Add(ToolLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, parentLocationId));
            }
            if(!update.Deactivated && old.Deactivated) {
                logs.Add(ToolLogBuilder.Reactivated(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, parentLocationId));
            }

            if(update.CustomerID != old.CustomerID) {
                logs.Add(ToolLogBuilder.CustomIdChanged(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, old.CustomerID, update.CustomerID, parentLocationId));
            }
            if(update.SerialNumber != old.SerialNumber) {
                logs.Add(ToolLogBuilder.SerialNumberChanged(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, old.SerialNumber, update.SerialNumber, parentLocationId));
            }
            if(update.Quantity != old.Quantity) {
                // The quantities are logged as their string forms.
                logs.Add(ToolLogBuilder.QuantityChanged(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, old.Quantity.ToString(), update.Quantity.ToString(), parentLocationId));
            }


            // The label for a user-defined field is read from service parameters only when that
            // field changed, and the parameter's ValueText is used as the field title.
            if(update.User01 != old.User01) {
                var serviceParam = new ServiceParametersDb(info.DbConnection);
                WcfParameter param = serviceParam.Get(ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_01);

                logs.Add(ToolLogBuilder.UserDefinedField01Change(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, param.ValueText, old.User01, update.User01, parentLocationId));
            }
            if(update.User02 != old.User02) {
                var serviceParam = new ServiceParametersDb(info.DbConnection);
                WcfParameter param = serviceParam.Get(ParameterNamesService.USER_DEFINED_FIELD_TITLE_TOOL_02);

                logs.Add(ToolLogBuilder.UserDefinedField02Change(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, param.ValueText, old.User02, update.User02, parentLocationId));
            }
            // The color tag is nullable. Deletion and addition are logged separately, so replacing
            // one tag with another gives two logs.
            if(update.ColorTag != old.ColorTag) {
                if(old.ColorTag != null) {
                    logs.Add(ToolLogBuilder.ColorTagDeleted(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, old.ColorTag.Value, parentLocationId));
                }
                if(update.ColorTag != null) {
                    logs.Add(ToolLogBuilder.ColorTagAdded(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, update.ColorTag.Value, parentLocationId));
                }
            }
            // Null and empty tags count as no tag. A change from "" to null passes the inequality
            // test but writes nothing.
            if(update.Tag != old.Tag) {
                if(!string.IsNullOrEmpty(old.Tag)) {
                    logs.Add(TagLogBuilder.ToolDeleted(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, parentLocationId, old.Tag));
                }
                if(!string.IsNullOrEmpty(update.Tag)) {
                    logs.Add(TagLogBuilder.ToolAdded(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, parentLocationId, update.Tag));
                }
            }
            if(update.MasterToolID != old.MasterToolID) {
                logs.Add(ToolLogBuilder.MasterToolChanged(info.LogTime, info.EmployeeId, update.ID, update.HomeLocationID, old.MasterToolID, update.MasterToolID, parentLocationId));
            }
            if(update.PocketID != old.PocketID) {
                // Unlike the pocket log in the update overload, this one passes no session id and
                // uses the tool's own DeviceLocationID.
                logs.Add(ToolLogBuilder.PocketIdChanged(info.LogTime, info.EmployeeId, update.ID, old.PocketID, update.PocketID, update.HomeLocationID, parentLocationId, null, update.DeviceLocationID));
            }
            if(update.HomeLocationID != old.HomeLocationID) {
                int? prevHomeLocationId = null;
                int? prevHomeLocationParentLoggingId = null;
                // A previous home location of 0 is treated as none, so the log gets null for both
                // the previous location and its parent.
                if(old.HomeLocationID != 0) {
                    prevHomeLocationId = old.HomeLocationID;
                    prevHomeLocationParentLoggingId = new LocationTreeDb(info.DbConnection).GetParentLocationLoggingForLocationId(old.HomeLocationID);
                }
                logs.Add(ToolLogBuilder.HomeLocationChanged(info.LogTime, info.EmployeeId, update.ID, prevHomeLocationId, prevHomeLocationParentLoggingId, update.HomeLocationID, parentLocationId));
            }
            return logs;
        }
    }


    /// <summary>
    /// Logs a master tool reassignment for a single tool instance.
    /// </summary>
    public static class ToolInstanceMasterToolUpdaterChangeLogger {
        public static List<WcfEventLog> LogChanges(int toolId, int newMasterToolId, int oldMasterToolId, int deviceLocationId, int parentLocationId, LogInfo logInfo) {
            List<WcfEventLog> eventLogs = new List<WcfEventLog>();
            // Equal ids give an empty list. The log is stamped with the current UTC time, not
            // logInfo.LogTime.
            if(newMasterToolId != oldMasterToolId) {
                eventLogs.Add(ToolLogBuilder.MasterToolChanged(DateTime.UtcNow, logInfo.EmployeeId, toolId, deviceLocationId, oldMasterToolId, newMasterToolId, parentLocationId));
            }
            return eventLogs;
        }
    }
}
