/*
 * Reads and changes the stored statuses of one device tool in the local database.
 * UpdateDeviceStatusState first calls HasStatus to read the stored row, then builds at most one
 * status update, wraps it in a tool change and writes it through ToolChangeLocalUpdater. Change
 * sends a batch of clears and adds in one tool change, without an employee. HasStatus and
 * IsDeviceStatusAlerted each open and dispose their own connection from info.DbConnectionString,
 * and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database;
using GuiShared;
using GuiShared.GuiUpdaters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    public static class DeviceStatusHelper
    {
        /// <summary>
        /// Adds or clears one status so the tool's state matches currentStateShouldHaveStatus, and
        /// returns true only if an update was written.
        /// </summary>
        public static bool UpdateDeviceStatusState(
            bool currentStateShouldHaveStatus,
            ToolStatuses statusType,
            IDisplayManagerBase info,
            int deviceToolId,
            bool logCurrentEmployee,
            string systemNotes = null,
            bool saveEventLogs = true)
        {
            // currentStatus is non-null exactly when currentlyHasStatus is true, so the first
            // branch below runs only when the status row exists.
            var currentlyHasStatus = HasStatus(info, deviceToolId, statusType, out var currentStatus);

            // Stays null when nothing needs writing, for example when the status should be
            // present, is present, and systemNotes is null or equal to the stored notes; the
            // method then returns false.
            ToolControlSystem.Wcf.WcfToolStatus stateToSet = null;
            // When the status should stay and the notes differ, the existing status is rewritten
            // with the new notes instead of being added again.
            if (currentStatus != null && currentStateShouldHaveStatus && systemNotes != null && systemNotes != currentStatus.Data?.SystemNotes)
            {
                // Existing data is kept and only its notes replaced, so other fields in the stored
                // status data survive the rewrite.
                if (currentStatus.Data != null)
                {
                    currentStatus.Data.SystemNotes = systemNotes;
                    currentStatus.DataSerialized = ToolControlSystem.Wcf.WcfToolStatus.SerializeToolStatusData(currentStatus.Data);
                }
                else
                {
                    currentStatus.DataSerialized = ToolControlSystem.Wcf.WcfToolStatus.SerializeToolStatusData(new ToolStatusData { SystemNotes = systemNotes });
                }
                // The stored row itself is sent back, and since currentStateShouldHaveStatus is
                // true here, the update's clear flag below is false.
                stateToSet = currentStatus;
            }
            else if (currentStateShouldHaveStatus != currentlyHasStatus)
            {
                // Blank notes store no status data rather than an empty notes record.
                if (string.IsNullOrWhiteSpace(systemNotes))
                {
                    // Example: the status should be absent but is present, so
                    // currentStateShouldHaveStatus is false; a fresh status object is built, and
                    // the clear flag below becomes true.
                    stateToSet = new ToolControlSystem.Wcf.WcfToolStatus(
                        deviceToolId,
                        (int)statusType,
                        DateTime.UtcNow,
                        (int?)null,
                        null,
                        null);
                }
                else
                {
                    // Example: the status should be present, is absent, and systemNotes is "X"; a
                    // new status carrying notes "X" is added with clear flag false.
                    stateToSet = new ToolControlSystem.Wcf.WcfToolStatus(
                        deviceToolId,
                        (int)statusType,
                        DateTime.UtcNow,
                        new ToolStatusData { SystemNotes = systemNotes },
                        null,
                        null);
                }
            }

            if (stateToSet != null)
            {
                // -1 means no employee; it goes out as null in the status update and as -1 to
                // Execute.
                var employeeId = logCurrentEmployee ? info.CurrentEmployee.Id : -1;
                var dataToSend = new List<WcfToolChangeUpdate>();
                // One tool change for deviceToolId holds the single status update; the other
                // change parts are null.
                dataToSend.Add(new WcfToolChangeUpdate(
                    deviceToolId,
                    null,
                    null,
                    new[] {
                        new WcfToolStatusUpdate(
                            stateToSet,
                            employeeId != -1 ? employeeId : (int?)null,
                            StatusLogReasons.DeviceDefault,
                            !currentStateShouldHaveStatus)},
                    null,
                    null, null, null));
                var wcfChangeList = dataToSend;

                // Without employee logging, the event info is reduced to a new record that carries
                // only the device location.
                var updater = new ToolChangeLocalUpdater(
                    wcfChangeList,
                    logCurrentEmployee ? info.EventInfo : new ToolControlSystem.EventLogInfo { DeviceLocationId = info.EventInfo.DeviceLocationId },
                    info.UserDefinedFieldCache);
                // saveEventLogs is passed through, so callers can write the status without event
                // log entries.
                updater.Execute(
                    employeeId,
                    info.EventManager,
                    info.DbConnectionString,
                    saveEventLogs);
                // True means Execute was called, not that the stored state differed before the
                // call.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a single update for the tool that clears and adds the given status types; nothing
        /// happens when deviceToolId is null, and null lists count as empty.
        /// </summary>
        public static void Change(IDisplayManagerBase info,
                                  int deviceLocationId,
                                  int? deviceToolId,
                                  List<ToolStatuses> statusTypesToClear = null,
                                  List<ToolStatuses> statusTypesToAdd = null)
        {
            if (deviceToolId != null)
            {
                // Select is lazy, so these status objects and their UtcNow timestamps are made
                // only when ToArray runs in the tool change below.
                var clearList = statusTypesToClear?.Select(st => new WcfToolStatusUpdate(
                    new WcfToolStatus(deviceToolId.Value, (int)st, DateTime.UtcNow, (int?)null, null, null),
                    null,
                    StatusLogReasons.DeviceDefault,
                    true));
                if (clearList == null)
                {
                    clearList = new List<WcfToolStatusUpdate>();
                }

                var addList = statusTypesToAdd?.Select(st => new WcfToolStatusUpdate(
                    new WcfToolStatus(deviceToolId.Value, (int)st, DateTime.UtcNow, (int?)null, null, null),
                    null,
                    StatusLogReasons.DeviceDefault,
                    false));
                if (addList == null)
                {
                    addList = new List<WcfToolStatusUpdate>();
                }

                // Clears come before adds, so a type found in both lists is cleared and then added
                // again.
                var statusUpdates = clearList.Concat(addList);

                // Every status update in the batch goes into one tool change, so all of them are
                // written by a single Execute call.
                var updateList = new List<WcfToolChangeUpdate>
                            {
                                new WcfToolChangeUpdate(
                                deviceToolId.Value,
                                tool: null,
                                issue: null,
                                newStatus: statusUpdates.ToArray(),
                                maintenance: null,
                                newToolMasterInfo: null,
                                eventLog: null,
                                toolsParentChild: null)
                            };
                // This updater is built from the location id alone, unlike
                // UpdateDeviceStatusState, which passes event info.
                var toolChangeUpdater = new ToolChangeLocalUpdater(updateList, deviceLocationId, info.UserDefinedFieldCache);
                // -1 records no employee for these changes.
                toolChangeUpdater.Execute(-1, info.EventManager, info.DbConnectionString, true);
            }
        }

        /// <summary>
        /// Convenience overload that drops the stored status and keeps only the yes or no answer.
        /// </summary>
        public static bool HasStatus(IDisplayManagerBase info, int deviceToolId, ToolStatuses status)
        {
            return HasStatus(info, deviceToolId, status, out var currentStatus);
        }

        /// <summary>
        /// Opens its own connection on each call; currentStatus is null when the tool lacks the
        /// status.
        /// </summary>
        public static bool HasStatus(IDisplayManagerBase info, int deviceToolId, ToolStatuses status, out ToolControlSystem.Wcf.WcfToolStatus currentStatus)
        {
            // The connection is disposed when the method returns, so the status object is read
            // before leaving the using block.
            using (var conn = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                conn.Open();
                var toolStatusGetter = new Database.Getters.WcfToolStatusGetter(conn);
                // The lookup is by tool id and status id, so at most one status of each type is
                // checked per tool.
                currentStatus = toolStatusGetter.GetByToolIdAndStatusId(deviceToolId, (int)status);
                return currentStatus != null;
            }
        }

        public static bool IsDeviceStatusAlerted(IDisplayManagerBase info, int deviceToolId)
        {
            using (var conn = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                conn.Open();
                var toolStatusGetter = new Database.Getters.WcfToolStatusGetter(conn);
                // Any alerted status on the tool makes the result true; a tool with none returns
                // false.
                int count = toolStatusGetter.FilterByAlertedStatusAndToolId(deviceToolId).Count;
                return count > 0;
            }
        }
    }
}
