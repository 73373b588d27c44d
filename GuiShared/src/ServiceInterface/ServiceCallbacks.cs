/*
 * Receives the service's push callbacks for one device and turns each into a local change. Most
 * callbacks wrap the data in a GUI updater, or wrap a database update manager in LocalDbUpdater,
 * and pass it to Local, which runs it through Apply; a few write through the data layer directly
 * inside Apply. Apply catches any exception, turns it into a ConditionInfo and hands every
 * outcome, success included, to the result callback given at construction. Callbacks routed to
 * Ignored only write a log line and report nothing to that callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Common;
using Common.EventAggregator;
using Database;
using Database.ChangeLogging;
using Database.Update;
using Database.UpdateManagers;
using GuiShared.GuiUpdaters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Takes the service's updates on the device channel and writes each one to the local
    /// database, then tells the screens. Every callback reports its outcome for its location, so
    /// the connection manager shows a communication error while any of them is failing.
    /// </summary>
    public class ServiceCallbacks : IDeviceServiceCallback
    {
        /// <summary>
        /// Supplies the connection string, event aggregator, caches and device location; each is
        /// read when a callback arrives, not at construction.
        /// </summary>
        private readonly IDeviceInfoBase mInfo;
        /// <summary>
        /// Stamped onto file transfer requests from the service and handed to DeviceUpdater.
        /// </summary>
        private readonly string mSerialNumber;
        /// <summary>
        /// May be null; Apply invokes it with a null-conditional call, so outcomes are then
        /// dropped.
        /// </summary>
        private readonly Action<ConditionLocations, ConditionInfo> mResultCallback;

        /// <summary>
        /// Only stores its arguments; nothing is read from info until a callback arrives.
        /// </summary>
        public ServiceCallbacks(IDeviceInfoBase info, string serialNumber, Action<ConditionLocations, ConditionInfo> resultCallback)
        {
            mInfo = info;
            mSerialNumber = serialNumber;
            mResultCallback = resultCallback;
        }

        #region Helpers

        /// <summary>
        /// The result starts as Success and is replaced only if apply throws: a
        /// ToolControlException supplies its own ConditionInfo, any other exception becomes
        /// UnhandledException with its message. Either way the callback gets this method's location
        /// beside the result, exactly once, after the work.
        /// </summary>
        private void Apply(ConditionLocations location, Action apply)
        {
            var result = new ConditionInfo(ConditionCodes.Success, location);
            try
            {
                apply();
            }
            catch (ToolControlException e)
            {
                Log.Write(e);
                result = e.Condition;
            }
            catch (Exception e)
            {
                Log.Write(e);
                result = new ConditionInfo(ConditionCodes.UnhandledException, location, e.Message);
            }
            mResultCallback?.Invoke(location, result);
        }

        /// <summary>
        /// The service has already logged the change, so no event logs are written here; they
        /// would only be sent back to it.
        /// </summary>
        private void Local(IGuiUpdaterManager updater)
        {
            // The updater's own ConditionLocation decides where the outcome is reported, and a new
            // LogInfo stamped with the current UTC time is built for each update.
            Apply(updater.ConditionLocation, () => updater.ManageUpdate(new LogInfo(mInfo.DbConnectionString, -1, DateTime.UtcNow), mInfo.EventManager, false));
        }

        private void Local(IDbUpdateManager updater, Action<IEventAggregator> fireEvents = null)
        {
            // fireEvents becomes the adapter's FireEvents override; null means the adapter
            // publishes nothing.
            Local(new LocalDbUpdater(updater, fireEvents));
        }

        private void Ignored(string callbackName)
        {
            // Logs only; these callbacks never report any outcome to the result callback.
            Log.Write($"{callbackName} is not kept on this device");
        }

        /// <summary>
        /// Writes a database update manager's change with the local updaters' transaction and
        /// event handling.
        /// </summary>
        private class LocalDbUpdater : AbstractGuiUpdater
        {
            private readonly IDbUpdateManager mUpdater;
            private readonly Action<IEventAggregator> mFireEvents;

            public LocalDbUpdater(IDbUpdateManager updater, Action<IEventAggregator> fireEvents)
            {
                mUpdater = updater;
                mFireEvents = fireEvents;
            }

            /// <summary>
            /// Local passes this to Apply, so outcomes are reported under the wrapped manager's
            /// location.
            /// </summary>
            public override ConditionLocations ConditionLocation => mUpdater.ConditionLocation;

            protected override IDbUpdateManager GetUpdater() => mUpdater;

            /// <summary>
            /// Null-conditional, so managers passed without an event action publish nothing.
            /// </summary>
            protected override void FireEvents(IEventAggregator eventAggregator) => mFireEvents?.Invoke(eventAggregator);

            /// <summary>
            /// Changes arriving here came from the service, so this adapter has no path back to it;
            /// calling this throws.
            /// </summary>
            protected override void InternalUpdateToService(IDisplayManagerBase info) => throw new NotSupportedException();
        }

        #endregion

        #region IAdminClientServiceCallback

        /// <summary>
        /// Each GUI updater carries its own location and event publishing; Local only adds the
        /// connection string and event aggregator.
        /// </summary>
        public void OnAuditTypeUpdated(WcfAuditTypeUpdate update) => Local(new AuditTypeGuiUpdater(update));
        public void OnAutomationUpdated(WcfAutomation update) => Local(new AutomationGuiUpdater(update));
        public void OnCategoryUpdated(WcfCategoryUpdate update) => Local(new CategoryGuiUpdater(update));
        public void OnCertificationUpdated(WcfCertification update) => Local(new CertificationGuiUpdater(update));
        public void OnCompartmentUpdated(List<WcfCompartmentUpdate> update) => Local(new CompartmentGuiUpdater(update, mInfo.EventInfo));
        public void OnEmployeeUpdated(WcfEmployeeUpdate update) => Local(new EmployeeGuiUpdater(update));
        public void OnLocationTemplateUpdated(WcfTemplateUpdate update) => Local(new TemplateGuiUpdater(update));
        public void OnPocketUpdated(WcfPocket update) => Local(new PocketGuiUpdater(update));
        public void OnProfileUpdated(WcfProfile update) => Local(new ProfilesGuiUpdater(update));
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate update) => Local(new ProfilesGrantingGuiUpdater(update));
        public void OnReportUpdated(WcfReport update) => Local(new ReportGuiUpdater(update));
        public void OnScheduledReportUpdated(WcfScheduledReport update) => Local(new ScheduledReportGuiUpdater(update));
        public void OnServiceParametersUpdated(WcfServiceParameters update) => Local(new ServiceParameterGuiUpdater(update));
        public void OnShiftUpdated(WcfShift update) => Local(new ShiftGuiUpdater(update));
        public void OnStatusTypeUpdated(WcfStatusType update) => Local(new StatusTypeGuiUpdater(update));
        public void OnToolUpdated(WcfToolUpdate update) => Local(new ToolGuiUpdater(update, mInfo.UserDefinedFieldCache));
        public void OnUnitUpdated(WcfUnit update) => Local(new UnitsGuiUpdater(update));
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField update) => Local(new UserDefinedFieldGuiUpdater(update));
        public void OnVerificationUpdated(WcfVerificationUpdate update) => Local(new VerificationGuiUpdater(update));
        public void OnWorkOrderWhiteListUpdated(WcfWorkOrderWhiteListUpdate update) => Local(new WorkOrderWhiteListGuiUpdater(update));

        /// <summary>
        /// Publishes the ids of every default tool in the list; an empty list publishes an empty id
        /// list.
        /// </summary>
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> updateList) =>
            Local(new DefaultToolUpdater(updateList, false), e => e.GetEvent<Events.DefaultToolUpdateEvent>().Publish(updateList.Select(d => d.Id).ToList()));

        /// <summary>
        /// The event tells screens to drop pockets cached for this drawer.
        /// </summary>
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo update) =>
            Local(new DeviceDrawerSyncUpdater(update, false), e => e.GetEvent<Events.InvalidateCachedPocketsForDrawerDataEvent>().Publish(update.Drawer));

        /// <summary>
        /// No event action is passed, so LocalDbUpdater publishes nothing for this update.
        /// </summary>
        public void OnDeviceUpdated(WcfDeviceUpdate update) =>
            Local(new DeviceUpdater(update, mSerialNumber, mInfo.UserDefinedFieldCache));

        /// <summary>
        /// Publishes the id from the nested Group object rather than from the update itself.
        /// </summary>
        public void OnGroupUpdated(WcfGroupUpdate update) =>
            Local(new GroupUpdater(update, false), e => e.GetEvent<Events.GroupUpdateEvent>().Publish(update.Group.Id));

        public void OnIssueRuleUpdated(WcfIssueRule update) =>
            Local(new IssueRuleUpdater(update), e => e.GetEvent<Events.IssueRuleUpdateEvent>().Publish(update.CategoryId));

        public void OnLocalFileServerUpdated(WcfLocalFileServer update) =>
            Local(new LocalFileServerUpdater(update, false), e => e.GetEvent<Events.LocalFileServerUpdatedEvent>().Publish(update.Id));

        public void OnLocationGenericUpdated(WcfLocationGeneric update) =>
            Local(new LocationGenericUpdater(update, false), e => e.GetEvent<Events.LocationGenericUpdateEvent>().Publish(update.Id));

        /// <summary>
        /// Publishes the changed location's id; OnLocationTreeUpdated instead publishes the
        /// device's own location id.
        /// </summary>
        public void OnLocationUpdated(WcfLocationUpdate update) =>
            Local(new LocationUpdater(update, false, mInfo.UserDefinedFieldCache, true), e => e.GetEvent<Events.LocationUpdateEvent>().Publish(update.Location.Id));

        public void OnMaintenanceTypeUpdated(WcfMaintenanceType update) =>
            Local(new MaintenanceTypeUpdater(update), e => e.GetEvent<Events.MaintenanceTypeUpdateEvent>().Publish(update.Id));

        /// <summary>
        /// mInfo.DeviceLocation.Id is evaluated as an argument before Local reaches Apply, so an
        /// exception from reading it is not reported through the result callback. The event carries
        /// a pair of the master tool ids and null.
        /// </summary>
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> updateList) =>
            Local(new MasterToolUpdater(updateList, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache, false),
                e => e.GetEvent<Events.MasterToolUpdateEvent>().Publish((updateList.Select(u => u.MasterTool.Id).ToList(), null)));

        /// <summary>
        /// The whole update object is published, not just an id.
        /// </summary>
        public void OnNotificationsUpdated(WcfNotificationUpdate update) =>
            Local(new NotificationUpdater(update), e => e.GetEvent<Events.NotificationUpdateEvent>().Publish(update));

        /// <summary>
        /// Writes nothing locally; it only publishes toolId and reports under
        /// ToolResponsibilityUpdate.
        /// </summary>
        public void OnToolResponsibilityUpdateComplete(int toolId, int locationId) =>
            Apply(ConditionLocations.ToolResponsibilityUpdate, () => mInfo.EventManager.GetEvent<Events.ToolResponsibilityUpdateEvent>().Publish(toolId));

        // Event logs and finished transfers are sent for admin screens; the device keeps neither.
        public void OnEventLogsUpdated(WcfEventLog[] updates) => Ignored(nameof(OnEventLogsUpdated));
        public void OnFileTransferComplete(WcfFileTransferRequest update) => Ignored(nameof(OnFileTransferComplete));

        #endregion

        #region IDeviceServiceCallback

        public void OnCustomizationUpdated(WcfCustomizationUpdate update) =>
            Local(new CustomizationUpdater(update), e => e.GetEvent<Events.CustomizationUpdateEvent>().Publish(update.Customization.ID));

        /// <summary>
        /// Queued like a transfer the device asked for itself; the connection manager carries it
        /// out.
        /// </summary>
        public void OnFileTransferRequest(WcfFileTransferRequest update)
        {
            // Overwrites whatever serial number the service sent, so the request is queued as this
            // device's own.
            update.SerialNumber = mSerialNumber;
            // Reported under FileTransferGuiRequester's own location, like every updater passed to
            // Local.
            Local(new FileTransferGuiRequester(update));
        }

        /// <summary>
        /// No holder (employee or location) means the tool is no longer issued.
        /// </summary>
        public void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId)
        {
            // The lookup and the insert, update or delete share one transaction. ToolUpdateEvent
            // is published after the scope is disposed, and only if no step threw.
            Apply(ConditionLocations.InIssuedTools, () =>
            {
                using (var ts = new TransactionScope())
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    var issuedToolDb = new IssuedToolDb(conn);
                    var existing = issuedToolDb.GetById(toolId);
                    // Both holders null: the row is removed if present; an absent row is simply
                    // skipped.
                    if (employeeId == null && locationId == null)
                    {
                        if (existing != null)
                        {
                            issuedToolDb.Delete(toolId);
                        }
                    }
                    else
                    {
                        // A new row uses toolId for both ToolId and LoggingToolId; an existing row
                        // keeps those and any field not set below.
                        var issuedTool = existing ?? new WcfIssuedTool { ToolId = toolId, LoggingToolId = toolId };
                        // With only a location holder the employee falls back to respEmpId:
                        // employeeId null, locationId 12, respEmpId 7 gives EmployeeId 7 and
                        // LocationId 12.
                        issuedTool.EmployeeId = employeeId ?? respEmpId;
                        // Always overwritten, so an employee-only issue clears any earlier
                        // location.
                        issuedTool.LocationId = locationId;
                        // A missing issue time becomes the current UTC time.
                        issuedTool.IssuedTime = issuedTime ?? DateTime.UtcNow;
                        if (existing != null)
                            issuedToolDb.Update(issuedTool);
                        else
                            issuedToolDb.Add(issuedTool);
                    }
                    // Without Complete the scope rolls back on dispose, so an exception before
                    // here leaves the table unchanged.
                    ts.Complete();
                }
                mInfo.EventManager.GetEvent<Events.ToolUpdateEvent>().Publish(new List<int> { toolId });
            });
        }

        /// <summary>
        /// Id1 is the location, Id2 its contact employee (-1 for none).
        /// </summary>
        public void OnLocationContactUpdated(WcfIdRelation update)
        {
            Apply(ConditionLocations.LocationUpdate, () =>
            {
                // No transaction here: the single Add is the only write.
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    new LocationsContactsDb(conn).Add(update);
                }
                // Publishes the location id (Id1), not the contact.
                mInfo.EventManager.GetEvent<Events.LocationUpdateEvent>().Publish(update.Id1);
            });
        }

        /// <summary>
        /// The whole tree arrives as parent/child links, parents first, so the local tree is
        /// cleared and rebuilt from them in order.
        /// </summary>
        public void OnLocationTreeUpdated(WcfIdRelation[] update)
        {
            Apply(ConditionLocations.LocationUpdate, () =>
            {
                // Delete and rebuild share one transaction, so a failure partway leaves the
                // previous tree in place rather than an empty or partial one.
                using (var ts = new TransactionScope())
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    // Every row is removed, including locations the update does not mention, so
                    // the array must hold the whole tree.
                    using (var command = DalFactory.GetDbCommand("DELETE FROM LocationsClosure", conn))
                    {
                        command.ExecuteNonQuery();
                    }
                    var treeDb = new LocationTreeDb(conn);
                    // Added in array order; an empty array leaves the tree empty.
                    foreach (var relation in update)
                    {
                        treeDb.Add(relation);
                    }
                    ts.Complete();
                }
                // Publishes the device's own location id, read after the commit.
                mInfo.EventManager.GetEvent<Events.LocationTreeUpdateEvent>().Publish(mInfo.DeviceLocation.Id);
            });
        }

        /// <summary>
        /// respEmpId is not used; the pocket is applied exactly as in OnPocketUpdated.
        /// </summary>
        public void OnPocketChangeUpdate(WcfPocket update, int respEmpId) => Local(new PocketGuiUpdater(update));

        /// <summary>
        /// Uses the eventInfo sent with the change rather than mInfo.EventInfo; respEmpId is not
        /// used.
        /// </summary>
        public void OnToolChangeUpdate(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo) =>
            Local(new ToolChangeLocalUpdater(updates, eventInfo, mInfo.UserDefinedFieldCache));

        /// <summary>
        /// respEmpId is not used; mInfo.EventInfo supplies the event log context.
        /// </summary>
        public void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId) =>
            Local(new ToolInstanceMasterToolGuiUpdater(toolId, newMasterToolId, mInfo.EventInfo, mInfo.UserDefinedFieldCache));

        public void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor update) => Local(new ToolQuantityMonitorGuiUpdater(update));

        /// <summary>
        /// respEmpId is not used; the device location id is read before Apply starts, as in
        /// OnMasterToolsUpdated.
        /// </summary>
        public void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int respEmpId) =>
            Local(new ToolResponsibilityLocalUpdater(update, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache));

        // Seat sessions belong to tool crib stations, not to devices.
        public void OnSeatAttendantLoginRequest(int respEmpId) => Ignored(nameof(OnSeatAttendantLoginRequest));
        public void OnSeatAttendantLogoutRequest(int respEmpId) => Ignored(nameof(OnSeatAttendantLogoutRequest));
        public void OnSeatSessionCompleteRequest(EventLogInfo eventInfo, int sessionEmpId) => Ignored(nameof(OnSeatSessionCompleteRequest));
        public void OnSeatSessionStartRequest(EventLogInfo eventInfo, int sessionEmpId) => Ignored(nameof(OnSeatSessionStartRequest));

        #endregion
    }
}
