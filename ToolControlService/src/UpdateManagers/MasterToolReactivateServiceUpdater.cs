using Database.ChangeLogging;
using Database.Update;
using ToolControlSystem.Interfaces;
using System.Collections.Generic;
using System.Linq;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Common.EventAggregator;

namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Runs after tool updates to bring back master tools that have active tools again.
    /// </summary>
    class MasterToolReactivateServiceUpdater : IServiceUpdateManager
    {
        /// <summary>
        /// One or more last use records were added to tools with masterToolIds
        /// in this list. Check the tools for those masterToolIds, and reactivate
        /// any master tools that don't have any active tools remaining
        /// </summary>
        readonly List<int> mMasterToolIdsToCheck;
        readonly IUserDefinedFieldCacheProvider mUdfCache;
        readonly List<int> MasterToolIdsReactivated = new List<int>();

        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public MasterToolReactivateServiceUpdater(List<int> masterToolIdsToCheck, IUserDefinedFieldCacheProvider udfCache)
        {
            mMasterToolIdsToCheck = masterToolIdsToCheck;
            mUdfCache = udfCache;
        }

        public MasterToolReactivateServiceUpdater(List<WcfToolUpdate> toolUpdateList, IUserDefinedFieldCacheProvider udfCache) : 
            this(toolUpdateList
                .Where(upd => upd.Tool != null && !upd.Tool.Deactivated && upd.ToolID < 100000)
                .Select(upd => upd.Tool.MasterToolID)
                .Distinct()
                .ToList(),
                udfCache)
        {

        }

        /// <summary>
        /// Device pending updates exist only if at least one master tool was reactivated during
        /// ManageUpdate.
        /// </summary>
        public bool GeneratesDevicePendingUpdates => MasterToolIdsReactivated.Count > 0;
        public bool AlwaysWriteLogs => false;

        public string GetPreviousInfo() => mMasterToolIdsToCheck == null ? "null list" : string.Join(",", mMasterToolIdsToCheck);
        public string GetUpdateInfo() => string.Join(",", MasterToolIdsReactivated);
        public string GetUpdateType() => nameof(MasterToolReactivateServiceUpdater);

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            // An empty list does nothing. A null list from the first constructor would throw here.
            if (mMasterToolIdsToCheck.Count > 0)
            {
                var mtDb = new MasterToolDb(logInfo.DbConnection, true, mUdfCache);
                foreach (var masterToolId in mMasterToolIdsToCheck)
                {
                    // Only ids for which Reactivate returns true are logged, queued and sent to
                    // clients.
                    if (mtDb.Reactivate(masterToolId))
                    {
                        MasterToolIdsReactivated.Add(masterToolId);
                    }
                }

                if (MasterToolIdsReactivated.Count > 0)
                {
                    //update the target devices pending updates for this master tool
                    var pud = new PendingUpdateDb(logInfo.DbConnection);
                    foreach (var masterToolId in MasterToolIdsReactivated)
                    {
                        // Each reactivated master tool is flagged as both a Tool and a MasterTool
                        // change for every active device.
                        pud.UpdateForActiveDevices(new WcfPendingUpdate(
                            PendingUpdateTypes.Tool | PendingUpdateTypes.MasterTool,
                            masterToolId,
                            logInfo.LogTime));
                    }

                    //update the aggregator event logs
                    var evl = MasterToolIdsReactivated.Select(mtid => MasterToolLogBuilder.Reactivated(logInfo.LogTime, -1, mtid)).ToList();
                    //employeeId is set in the update callback processor, if a desktop is connected we want them to do
                    //the logging since it will have the correct employeeId, otherwise the clientsideupdatemanager will catch it
                    //next time a user logs into this device, nulling them out ensures that the client manager will write it
                    //instead of this one trying to write it, which would crash assuming a desktop could ever be connected when 
                    //the server was dealing with a tools pull
                    evl.ForEach(e => { e.EmployeeId = null; e.Data = "tool added offline"; });

                    var elsb = new EventLogDb(logInfo.DbConnection, true);
                    elsb.AddEventLogs(evl);
                    // The same log entries, with no employee id, are both stored and sent to
                    // clients.
                    Callbacks.Add(new EventLogsUpdateCallback(evl.ToArray()));
                    //trigger an update to all other currently connected devices
                    var mtChanges = new List<WcfMasterToolUpdate>();
                    foreach (var masterToolId in MasterToolIdsReactivated)
                    {
                        var mt = Database.UpdateManagers.MasterToolUpdater.GetMasterToolUpdate(masterToolId, logInfo.DbConnection, mUdfCache);
                        // Master tools that cannot be read back are left out of the client
                        // callback.
                        if (mt != null)
                        {
                            mtChanges.Add(mt);
                        }
                    }
                    Callbacks.Add(new MasterToolsUpdateCallback(mtChanges, null));
                }
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo) => new List<ValidationError>();
    }
}
