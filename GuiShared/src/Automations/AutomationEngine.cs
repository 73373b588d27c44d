/*
 * Loads automation rules from the database, grouped by trigger action, and keeps them current as
 * automation, master tool and category update events arrive on background threads.
 * ProcessPendingEventLogs pulls event logs in batches and tests each automation's conditional tree
 * against each log. It merges the actions of every matching automation into one tool change update
 * per event, then marks the log complete even if processing failed. The per-event caches read the
 * tool of mCurrentEventLog, so that field must be set before any conditional is evaluated. On
 * locations with compartments, each compartment event also records a timestamp per action and
 * secondary id.
 */
using Common;
using ToolControlSystem.Interfaces;
using Common.EventAggregator.Events;
using GuiShared;
using GuiShared.Events;
using GuiShared.GuiUpdaters;
using System;
using Database;
using ToolControlSystem.Wcf;
using Database.Getters;
using ToolControlSystem.Enums;
using System.Collections.Generic;
using System.Linq;
using Database.Update;
using System.Data.Common;
using ToolControlHardware;

namespace GuiShared.Automations
{
    public class AutomationEngine : IDisposable
    {
        //Device information.
        private readonly IDeviceInfoBase mInfo;
        /// <summary>
        /// Trigger action to automations. Each reload builds a new lookup and swaps it in under
        /// mAutomationsLock instead of changing the old one, so readers under the lock always see a
        /// whole set.
        /// </summary>
        private ILookup<LogActions, WcfAutomation> mAutomations;
        /// <summary>
        /// Fixed at construction from the location type. When true, AutomationsPresent stays true
        /// even with no automations, so compartment bookkeeping still runs for every pending event.
        /// </summary>
        private readonly bool mProcessCompartmentEventAutomations;
        /// <summary>
        /// The log being processed; the three cache getters and the master tool lookup read its
        /// ToolId.
        /// </summary>
        private WcfEventLog mCurrentEventLog;
        private readonly object mAutomationsLock = new object();
        private readonly object mToolIdToMasterToolIdDictionaryLock = new object();
        private readonly Dictionary<int, int> mToolIdToMasterToolIdDictionary = new Dictionary<int, int>();
        /// <summary>
        /// Per-event lazy caches: null means not yet loaded. ProcessPendingEventLogs resets all
        /// three before each event, so no values leak from the previous tool.
        /// </summary>
        private List<(WcfToolMaintenance, WcfMasterMaintenance)> mToolMaintenanceOverdueCache = null;
        private List<int> mStatusIdCache = null;
        private List<int> mAssignedEmpIdCache = null;
        private readonly object mMasterToolToCategoryDictionaryLock = new object();
        /// <summary>
        /// Master tool id to category ids, filled on demand and emptied wholesale on any category
        /// update.
        /// </summary>
        private readonly Dictionary<int, List<int>> mMasterToolToCategoryDictionary = new Dictionary<int, List<int>>();

        /// <summary>
        /// Safe cons to set up references and attach handlers necessary to run automations
        /// </summary>
        public AutomationEngine(IDeviceInfoBase info)
        {
            mInfo = info;
            mProcessCompartmentEventAutomations = info.DeviceLocation.LocationType.HasCompartments();
            // The full set is loaded synchronously first; after that, AutomationUpdateEvent
            // reloads only the single automation whose id it carries.
            LoadAutomations();

            //Automation update
            mInfo.EventManager.GetEvent<AutomationUpdateEvent>()
                .Subscribe(LoadAutomation, ThreadOption.BackgroundThread, true);

            // The tool map must be filled before any event is processed, because
            // ConditionalEvaluator indexes it directly; master tool updates rebuild it in full.
            LoadToolIdToMasterToolIdDictionary();
            mInfo.EventManager.GetEvent<MasterToolUpdateEvent>()
                .Subscribe(OnMasterToolUpdateEvent, ThreadOption.BackgroundThread, true);

            // Category updates only empty the category cache, which is refilled lazily per master
            // tool.
            mInfo.EventManager.GetEvent<CategoryUpdateEvent>().Subscribe(OnCategoryUpdated, ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Detaches the three handlers attached in the constructor so update events no longer reach
        /// this instance.
        /// </summary>
        public void Dispose()
        {
            mInfo.EventManager.GetEvent<AutomationUpdateEvent>()
                .Unsubscribe(LoadAutomation);
            mInfo.EventManager.GetEvent<MasterToolUpdateEvent>()
                .Unsubscribe(OnMasterToolUpdateEvent);
            mInfo.EventManager.GetEvent<CategoryUpdateEvent>()
                .Unsubscribe(OnCategoryUpdated);
        }

        /// <summary>
        /// Reads every automation in one query, then sets AutomationsPresent and the lookup
        /// together while holding the lock.
        /// </summary>
        private void LoadAutomations()
        {
            lock (mAutomationsLock)
            {
                List<WcfAutomation> automations;
                using (DbConnection con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    con.Open();
                    WcfAutomationGetter automationGetter = new WcfAutomationGetter(con);
                    automations = automationGetter.GetAll();
                }
                AutomationsPresent = mProcessCompartmentEventAutomations || automations.Any();
                mAutomations = automations.ToLookup(a => a.TriggerAction);
            }
        }

        /// <summary>
        /// Reloads one automation. It flattens the current lookup into a list, drops any entry with
        /// this id and adds the fresh row if the getter returned one, so a deleted automation
        /// simply disappears. Example: if automation 7 changed its trigger, the old 7 is removed
        /// and the new 7 is filed under its new TriggerAction when the lookup is rebuilt.
        /// </summary>
        private void LoadAutomation(int id)
        {
            lock (mAutomationsLock)
            {
                // Falls back to an empty list when no lookup exists yet.
                List<WcfAutomation> automations = mAutomations?.SelectMany(a => a).ToList() ?? new List<WcfAutomation>();
                WcfAutomation updatedAutomation = null;
                using (DbConnection con =
                    DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    con.Open();
                    WcfAutomationGetter automationGetter = new WcfAutomationGetter(con);
                    updatedAutomation = automationGetter.GetByPrimaryKey(id);
                }
                automations.RemoveAll(auto => auto.Id == id);
                if (updatedAutomation != null)
                {
                    automations.Add(updatedAutomation);
                }
                // Same rule as LoadAutomations, applied to the edited list.
                AutomationsPresent = mProcessCompartmentEventAutomations || automations.Any();
                mAutomations = automations.ToLookup(a => a.TriggerAction);
            }
        }

        /// <summary>
        /// Gate for ProcessPendingEventLogs; when false, pending logs are left untouched.
        /// </summary>
        public bool AutomationsPresent { get; private set; }

        #region ToolId To MasterToolId Cache
        /// <summary>
        /// The added and removed id lists are ignored; the whole map is rebuilt from the tools
        /// table.
        /// </summary>
        private void OnMasterToolUpdateEvent((List<int> AddedMasterToolIds, List<int> RemovedMasterToolIds) update)
        {
            LoadToolIdToMasterToolIdDictionary();
        }

        private void LoadToolIdToMasterToolIdDictionary()
        {
            lock (mToolIdToMasterToolIdDictionaryLock)
            {
                // Cleared and refilled under the same lock ConditionalEvaluator uses, so a reader
                // never sees a half-built map. Dictionary.Add needs every tool ID to be unique.
                mToolIdToMasterToolIdDictionary.Clear();
                using (DbConnection con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    con.Open();
                    WcfToolGetter toolGetter = new WcfToolGetter(con);
                    List<WcfTool> tools = toolGetter.GetAll();
                    foreach (WcfTool tool in tools)
                    {
                        mToolIdToMasterToolIdDictionary.Add(tool.ID, tool.MasterToolID);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Repeats batches until GetNextAutomationBatch returns an empty list. A null batch acts as
        /// the "not fetched yet" marker so the loop body runs at least once.
        /// </summary>
        public void ProcessPendingEventLogs()
        {
            if (!AutomationsPresent)
            {
                return;
            }

            List<WcfEventLog> batch = null;

            while (batch == null || batch.Any())
            {
                using (DbConnection con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    con.Open();
                    EventLogDb el = new EventLogDb(con);

                    batch = el.GetNextAutomationBatch();
                }

                foreach (WcfEventLog eventLog in batch)
                {
                    try
                    {
                        // Set before the caches are reset and conditions are evaluated, because
                        // the cache getters and the master tool lookup read the tool from this
                        // field.
                        mCurrentEventLog = eventLog;
                        //Clear caches.
                        mStatusIdCache = null;
                        mAssignedEmpIdCache = null;
                        mToolMaintenanceOverdueCache = null;

                        List<AutomationAction> automationExecutors;
                        lock (mAutomationsLock)
                        {
                            // ILookup yields an empty sequence for an action with no automations,
                            // so such events match nothing. Conditions are evaluated while
                            // mAutomationsLock is held, so the set cannot be swapped
                            // mid-evaluation; any database reads the evaluator makes also happen
                            // under this lock and delay reloads.
                            automationExecutors = mAutomations[eventLog.Action].Where(item => ConditionalEvaluator(item.AutomationConditional, eventLog)).Select(item => item.AutomationAction).ToList();
                        }

                        if (automationExecutors.Any())
                        {
                            ExecuteActionLists(mInfo, eventLog, automationExecutors);
                        }

                        // Runs even when no automation matched, since compartment timestamps track
                        // every compartment event.
                        if (mProcessCompartmentEventAutomations)
                        {
                            if (eventLog.Action.IsCompartmentEvent())
                            {
                                UpdateCompartmentEventEntry(mInfo, eventLog);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one log is logged and does not stop the batch.
                        Log.Write(Log.Type.ERROR, $"{eventLog.LogInfo()}: {ex}");
                    }
                    finally
                    {
                        // A fresh connection is opened here because the batch connection was
                        // disposed after fetching. Completion is recorded for failed logs too, so
                        // they are not handed back by the next batch query as unfinished.
                        using (DbConnection con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                        {
                            con.Open();
                            EventLogDb el = new EventLogDb(con);
                            el.SetAutomationComplete(eventLog.ID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tool Maintenance that is overdue for the current tool/tray
        /// </summary>
        public List<(WcfToolMaintenance, WcfMasterMaintenance)> ToolMaintenanceOverdueCache
        {
            // On first use for an event, reads every maintenance overdue as of local time and
            // keeps those for the current tool. Each kept row is paired with its master
            // maintenance, fetched with one query per row. ToolId.Value is safe here because
            // ConditionalEvaluator returns before any cache is read when ToolId is null.
            get
            {
                if (mToolMaintenanceOverdueCache == null)
                {
                    List<WcfToolMaintenance> toolMaintenanceList;
                    using (DbConnection con =
                        DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        con.Open();

                        toolMaintenanceList = new WcfToolMaintenanceGetter(con).FilterByOverdueMaintenances(DateTime.Now);
                        WcfMasterMaintenanceGetter masterMaintenanceGetter = new WcfMasterMaintenanceGetter(con);

                        mToolMaintenanceOverdueCache = toolMaintenanceList.Where(tm => tm.ToolId == mCurrentEventLog.ToolId.Value)
                                                                          .Select(tm => (tm, masterMaintenanceGetter.GetByPrimaryKey(tm.MasterMaintenanceId))).ToList();
                    }
                }

                return mToolMaintenanceOverdueCache;
            }
        }

        public List<int> StatusIdCache
        {
            get
            {
                if (mStatusIdCache == null)
                {
                    using (DbConnection con =
                        DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        con.Open();
                        // Status ids currently set on the event's tool; -1 stands in for a missing
                        // tool id.
                        mStatusIdCache = new WcfToolStatusGetter(con).FilterByToolId(mCurrentEventLog.ToolId.GetValueOrDefault(-1)).Select(ts => ts.StatusID).ToList();
                    }
                }

                return mStatusIdCache;
            }
        }

        public List<int> AssignedEmpIdCache
        {
            get
            {
                if (mAssignedEmpIdCache == null)
                {
                    using (DbConnection con =
                        DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        con.Open();
                        // Takes Id2 from each assigned-tools row for the event's tool.
                        mAssignedEmpIdCache = new AssignedToolsGetter(con).FilterByToolId(mCurrentEventLog.ToolId.GetValueOrDefault(-1)).Select(te => te.Id2).ToList();
                    }
                }

                return mAssignedEmpIdCache;
            }
        }

        /// <summary>
        /// The whole map is cleared regardless of categoryId, because a category change can alter
        /// the list for any master tool.
        /// </summary>
        private void OnCategoryUpdated(int categoryId)
        {
            lock (mMasterToolToCategoryDictionaryLock)
            {
                mMasterToolToCategoryDictionary.Clear();
            }
        }

        /// <summary>
        /// On a miss, queries the categories and stores the result, so later conditionals and later
        /// events for the same master tool reuse it until the next category update. The lock is
        /// held across the query.
        /// </summary>
        private List<int> GetCategoriesForMasterTool(int masterToolId)
        {
            lock (mMasterToolToCategoryDictionaryLock)
            {
                if (!mMasterToolToCategoryDictionary.TryGetValue(masterToolId, out List<int> categoryIds))
                {
                    using (DbConnection con = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        con.Open();
                        CategoryMasterToolsDb categoryMasterToolsDb = new CategoryMasterToolsDb(con);
                        categoryIds = categoryMasterToolsDb.GetCategoriesForMasterTool(masterToolId);
                        mMasterToolToCategoryDictionary.Add(masterToolId, categoryIds);
                    }
                }
                return categoryIds;
            }
        }

        /// <summary>
        /// Go through an automation's flattened constraints and return 
        /// true/false as appropriate.
        /// </summary>
        private bool ConditionalEvaluator(AutomationConditional conditional, WcfEventLog eventLog)
        {
            //Ignore events without a tool
            if (eventLog.ToolId == null)
            {
                Common.Log.Write(Log.Type.ERROR, $"Tool ID unexpectedly NULL ... Conditional will return FALSE: {eventLog.LogInfo()}");
                // Returning false means automations never fire for logs without a tool.
                return false;
            }

            //Ignore local tool events from remote/server DL automations
            if (eventLog.ToolId < 100000)
            {
                // Tool IDs below 100000 are rejected with an info log before any condition is
                // looked at.
                Common.Log.Write(Log.Type.INFO, $"Local Tool ID detected ... Conditional will return FALSE: {eventLog.LogInfo()}");
                return false;
            }

            // The conditional objects belong to the cached automation and are reused for every
            // event, so each leaf's IsTrue is reset to null to remove the previous event's result
            // before new values are set.
            var list = conditional.GetFlattenedListOfConditionals();
            foreach (AutomationConditional item in list)
            {
                item.IsTrue = null;
            }

            // Groups leaves by type; a type with no leaves yields an empty sequence, so its loader
            // does nothing and its data is never fetched.
            var conditionalTypeLookup = list.ToLookup(c => c.ConditionalType);

            int masterToolId;

            //Handle tool id specific
            void LoadToolIdSpecificIsTrueValues()
            {
                foreach (AutomationConditional item in conditionalTypeLookup[AutomationConditionalType.ToolIdSpecific])
                {
                    // Compares against DataIDIs rather than ToolId, and only when the log's data
                    // type is ToolTray.
                    item.IsTrue = eventLog.DataIDIs.HasValue && eventLog.DataType == EventLogDataTypes.ToolTray &&
                                  item.ValuesInt.Contains(eventLog.DataIDIs.Value);
                }
            }

            //Handle master tool ids
            void LoadMasterToolIdsIsTrueValues()
            {
                foreach (AutomationConditional item in conditionalTypeLookup[AutomationConditionalType.MasterToolIds])
                {
                    // True when any configured id equals the master tool of the event's tool.
                    item.IsTrue = item.ValuesInt.Any(v => v == masterToolId);
                }
            }

            //Handle category ids
            void LoadCategoryIdsIsTrueValues()
            {
                foreach (AutomationConditional item in conditionalTypeLookup[AutomationConditionalType.CategoryIds])
                {
                    // True when any category of the master tool appears in the configured ids; the
                    // category list comes from the shared cache.
                    item.IsTrue = GetCategoriesForMasterTool(masterToolId).Any(cId => item.ValuesInt.Contains(cId));
                }
            }
            
            //Handle employee ids
            void LoadEmployeeIdsIsTrueValues()
            {
                LoadSpecificIdsConditionalIsTrueValue(conditionalTypeLookup, AutomationConditionalType.EmployeeIds, () => AssignedEmpIdCache);
            }

            //Handle current status ids
            void LoadCurrentStatusIdsIsTrueValues()
            {
                LoadSpecificIdsConditionalIsTrueValue(conditionalTypeLookup, AutomationConditionalType.CurrentStatusIds, () => StatusIdCache);
            }

            //Handle not current status ids
            void LoadNotCurrentStatusIdsIsTrueValues()
            {
                LoadNotSpecificIdsConditionalIsTrueValue(conditionalTypeLookup, AutomationConditionalType.NotCurrentStatusIds, () => StatusIdCache);
            }

            //Handle overdue maintenance type ids
            void LoadOverdueMaintenanceTypeIdsIsTrueValues()
            {
                // Converts overdue maintenances to their distinct maintenance type ids so they can
                // be matched like the other id lists.
                LoadSpecificIdsConditionalIsTrueValue(conditionalTypeLookup, AutomationConditionalType.OverdueMaintenanceTypeIds, () => ToolMaintenanceOverdueCache.Select(tm => tm.Item2.MaintenanceTypeId).Distinct().ToList());
            }

            // The tool id and master tool leaves need no database read, so they are set first.
            LoadToolIdSpecificIsTrueValues();

            lock (mToolIdToMasterToolIdDictionaryLock)
            {
                // The indexer throws KeyNotFoundException for a tool missing from the map;
                // ProcessPendingEventLogs catches it, logs it and marks the log complete.
                masterToolId = mToolIdToMasterToolIdDictionary[mCurrentEventLog.ToolId.GetValueOrDefault(-1)];
            }

            LoadMasterToolIdsIsTrueValues();

            //Intentionally implemented in a way to avoid getting categories and caches eagerly
            if (conditional.IsTrue.HasValue)
            {
                // After only the cheap leaves are set, the root may already have a value, for
                // example when it requires a master tool the event's tool does not have; the
                // category lookup and the three caches are then never queried.
                return conditional.IsTrue.Value;
            }

            LoadCategoryIdsIsTrueValues();
            LoadEmployeeIdsIsTrueValues();
            LoadCurrentStatusIdsIsTrueValues();
            LoadNotCurrentStatusIdsIsTrueValues();
            LoadOverdueMaintenanceTypeIdsIsTrueValues();

            // Every leaf type handled above now has a value, so the root is expected to have one;
            // .Value throws if it does not.
            return conditional.IsTrue.Value;
        }

        /// <summary>
        /// A leaf is true when the cache is non-empty and either it has no configured ids or it
        /// shares one with the cache. Example: cache [3,5] with ids [5,9] gives true, with no ids
        /// gives true, and an empty cache gives false. getCache runs per leaf, but the lazy getters
        /// load only once per event.
        /// </summary>
        private void LoadSpecificIdsConditionalIsTrueValue(ILookup<AutomationConditionalType, AutomationConditional> conditionalTypeLookup, AutomationConditionalType conditionalType, Func<List<int>> getCache)
        {
            foreach (AutomationConditional item in conditionalTypeLookup[conditionalType])
            {
                List<int> cache = getCache();
                item.IsTrue = cache.Any() && (item.ValuesInt?.Count > 0 ? item.ValuesInt.Any(value => cache.Contains(value)) : true);
            }
        }

        /// <summary>
        /// The inverse test: true when the cache is empty, or when some configured id is absent
        /// from it; with no ids and a non-empty cache it is false. Example: statuses [3,5] with ids
        /// [3,9] gives true because 9 is absent, and ids [3] gives false.
        /// </summary>
        private void LoadNotSpecificIdsConditionalIsTrueValue(ILookup<AutomationConditionalType, AutomationConditional> conditionalTypeLookup, AutomationConditionalType conditionalType, Func<List<int>> getCache)
        {
            foreach (AutomationConditional item in conditionalTypeLookup[conditionalType])
            {
                List<int> cache = getCache();
                item.IsTrue = !cache.Any() || (item.ValuesInt?.Count > 0 ? item.ValuesInt.Any(value => !cache.Contains(value)) : false);
            }
        }

        /// <summary>
        /// Builds a single WcfToolChangeUpdate for the event's tool and hands it to
        /// ToolChangeLocalUpdater once, so every matching automation costs one write together.
        /// </summary>
        private void ExecuteActionLists(IDeviceInfoBase info, WcfEventLog eventLog, List<AutomationAction> automationExecutors)
        {
            if (eventLog.ToolId == null)
            {
                Common.Log.Write(Log.Type.ERROR, $"ToolId unexpectedly NULL: {eventLog.LogInfo()}");
                return;
            }

            WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(eventLog.ToolId.Value, null, null, null, null, null, null, null, null, null, null, null);
            //Minimize DB write hits by reducing like action lists.
            var distinctActionItemsByActionType = automationExecutors.SelectMany(exec => exec.ActionList).GroupBy(a => a.ActionType, a => a);
            // Action items from all matching automations are grouped by type, so each type fills
            // its part of the update only once, using the union of ids.
            foreach (var activityTypeActionListGroup in distinctActionItemsByActionType)
            {
                AutomationActionType actionType = activityTypeActionListGroup.Key;
                // Distinct union of the group's ids; a null list counts as empty.
                int[] values = activityTypeActionListGroup.SelectMany(a => a.ValuesInt ?? new List<int>(0)).Distinct().ToArray();
                switch (actionType)
                {
                    case AutomationActionType.AssignEmployee:
                        if (eventLog.AffectedEmployeeId != null)
                        {
                            // Configured ids are ignored: the employee assigned is the one the
                            // event names.
                            toolChangeUpdate.AssignedEmployeeAdds = new []{ eventLog.AffectedEmployeeId.Value };
                        }
                        else
                        {
                            Log.Write(Log.Type.ERROR, $"Affected Employee ID unexpectedly NULL: {eventLog.LogInfo()}");
                        }
                        break;

                    case AutomationActionType.UnassignEmployees:
                        //If empty, use empty array to indicate remove all. Otherwise, let array of specified ids through.
                        if (activityTypeActionListGroup.Any(a => a.ValuesInt == null || a.ValuesInt.Count == 0))
                        {
                            // Remove-all takes precedence: if any automation in the group gives no
                            // ids, the empty array is used even if others list specific employees.
                            toolChangeUpdate.AssignedEmployeeRemoves = new int[0];
                        }
                        else
                        {
                            toolChangeUpdate.AssignedEmployeeRemoves = values;
                        }
                        break;

                    case AutomationActionType.AdditionalStatusAddition:
                        List<(int StatusId, string AdditionalInfo)> toolStatusAdditionalInfos = new List<(int, string)>();
                        foreach (AutomationAction.ActionItem item in activityTypeActionListGroup)
                        {
                            // Pairs each status id with the AdditionalInfo at the same index. If
                            // AdditionalInfo is null, or shorter than the id list, the missing
                            // entries become null; only the shorter case is logged. Example: ids
                            // [2,6] with info ["x"] give (2,"x") and (6,null).
                            for (int i = 0; i < item.ValuesInt.Count; i++)
                            {
                                if (item.AdditionalInfo?.Count <= i)
                                {
                                    Common.Log.Write($"Unexpected AdditionalInfo count: ValuesInt={String.Join(",", item.ValuesInt)}; AdditionalInfo={String.Join(",", item.AdditionalInfo)}");
                                    toolStatusAdditionalInfos.Add((item.ValuesInt[i], null));
                                }
                                else
                                {
                                    toolStatusAdditionalInfos.Add((item.ValuesInt[i], item.AdditionalInfo?[i]));
                                }
                            }
                        }

                        var groupedToolStatusAdditionalInfos = toolStatusAdditionalInfos.GroupBy(ai => ai.StatusId, ai => ai.AdditionalInfo);
                        List<WcfToolStatusUpdate> wcfToolStatusUpdates = new List<WcfToolStatusUpdate>();
                        foreach (var groupedToolStatusAdditionalInfo in groupedToolStatusAdditionalInfos)
                        {
                            // More than one non-null info for the same status is logged, and the
                            // first non-null one is kept; for status 2 with "x" then "y", "x" is
                            // used.
                            if (groupedToolStatusAdditionalInfo.Count(aig => aig != null) > 1)
                            {
                                Common.Log.Write($"Duplicate/conflicting AdditionalInfo: StatusId={String.Join(",", groupedToolStatusAdditionalInfo.Key)}; StatusData={String.Join(",", groupedToolStatusAdditionalInfo)}");
                            }

                            wcfToolStatusUpdates.Add(new WcfToolStatusUpdate(new WcfToolStatus(eventLog.ToolId.GetValueOrDefault(-1), groupedToolStatusAdditionalInfo.Key, DateTime.UtcNow, null, null, groupedToolStatusAdditionalInfo.FirstOrDefault(aig => aig != null))));
                        }

                        //Add the status change back to the update.
                        if (toolChangeUpdate.ToolStatusChanges != null)
                        {
                            // This branch and StatusClear both write ToolStatusChanges, so
                            // whichever runs second appends to the first's array instead of
                            // replacing it.
                            toolChangeUpdate.ToolStatusChanges = toolChangeUpdate.ToolStatusChanges.Concat(wcfToolStatusUpdates).ToArray();
                        }
                        else
                        {
                            toolChangeUpdate.ToolStatusChanges = wcfToolStatusUpdates.ToArray();
                        }

                        break;

                    case AutomationActionType.StatusClear:
                        // One update per distinct status id, each passing
                        // StatusLogReasons.NoReason and true.
                        IEnumerable<WcfToolStatusUpdate> statusUpdates = values.Select(sid => new WcfToolStatusUpdate(new WcfToolStatus(eventLog.ToolId.GetValueOrDefault(-1), sid, DateTime.UtcNow, (int?)null, null, null), null, StatusLogReasons.NoReason, true));
                        //Add the status change back to the update.
                        if (toolChangeUpdate.ToolStatusChanges != null)
                        {
                            toolChangeUpdate.ToolStatusChanges = toolChangeUpdate.ToolStatusChanges.Concat(statusUpdates).ToArray();
                        }
                        else
                        {
                            toolChangeUpdate.ToolStatusChanges = statusUpdates.ToArray();
                        }
                        break;

                    case AutomationActionType.ImmediateMaintenance:
                        List<WcfToolMaintenance> maintenanceUpdates = new List<WcfToolMaintenance>();
                        using (DbConnection con =
                            DalFactory.GetDbConnection(info.DbConnectionString))
                        {
                            con.Open();
                            WcfToolMaintenanceGetter toolMaintenanceGetter = new WcfToolMaintenanceGetter(con);
                            // For each of the tool's maintenance records, the master record is
                            // fetched (one query per record), and MaintenanceNow is applied when
                            // its maintenance type is among the configured ids.
                            List<WcfToolMaintenance> wcfToolMaintenances = toolMaintenanceGetter.FilterByToolId(eventLog.ToolId.Value);

                            WcfMasterMaintenanceGetter masterMaintenanceGetter = new WcfMasterMaintenanceGetter(con);
                            foreach (WcfToolMaintenance wcfToolMaintenance in wcfToolMaintenances)
                            {
                                WcfMasterMaintenance masterMaintenance = masterMaintenanceGetter.GetByPrimaryKey(wcfToolMaintenance.MasterMaintenanceId);
                                if (values.Contains(masterMaintenance.MaintenanceTypeId))
                                {
                                    wcfToolMaintenance.MaintenanceNow(masterMaintenance);
                                    maintenanceUpdates.Add(wcfToolMaintenance);
                                }
                            }
                        }

                        if (maintenanceUpdates.Any())
                        {
                            toolChangeUpdate.ToolMaintenanceChanges = maintenanceUpdates.ToArray();
                        }
                        else
                        {
                            // When no record matched, only a log line is written and no
                            // maintenance change is sent.
                            Common.Log.Write($"ToolID {eventLog.ToolId} doesn't have maintenance types {string.Join(",", values)}");
                        }
                        break;
                }
            }

            // Runs even when no group added anything, in which case only the tool id and nulls are
            // passed.
            new ToolChangeLocalUpdater(new List<WcfToolChangeUpdate> { toolChangeUpdate }, info.DeviceLocation.Id, info.UserDefinedFieldCache).Execute(-1, info.EventManager, info.DbConnectionString, true);
        }

        /// <summary>
        /// Compartment events need to be updated after automations are run which may vary depending on tables
        /// joined on in the the requested automation's conditionals.
        /// </summary>
        private void UpdateCompartmentEventEntry(IDeviceInfoBase info, WcfEventLog eventLog)
        {
            // Finds the compartment by tool id, or by drawer number when the log has no tool. It
            // then reads the compartment's event row, keyed by compartment id, and adds or
            // refreshes the entry for this action and secondary id before writing the row back.
            using (DbConnection con = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                con.Open();
                WcfCompartment compartment;
                if (eventLog.ToolId == null)
                {
                    if (eventLog.Drawer.HasValue)
                    {
                        compartment = new WcfCompartmentGetter(con).GetByDeviceLocationAndCompartmentNumber(info.DeviceLocation.Id, eventLog.Drawer.Value);
                    }
                    else
                    {
                        Common.Log.Write(Log.Type.INFO, $"Ignoring null tool id & drawer value for event {eventLog.LogInfo()}");
                        // Without a tool or a drawer there is no way to find a compartment, so
                        // nothing is written.
                        return;
                    }
                }
                else
                {
                    compartment = new WcfCompartmentGetter(con).GetByToolId(eventLog.ToolId.Value);
                }

                if (compartment == null)
                {
                    Common.Log.Write(Log.Type.ERROR, $"Expected compartment was null for event {eventLog.LogInfo()}");
                    return;
                }

                int compartmentId = compartment.ID;
                int secondaryId = eventLog.GetCompartmentEventSecondaryId();
                WcfCompartmentEvent compartmentEvent =
                    new WcfCompartmentEventGetter(con).GetByPrimaryKey(compartmentId);
                // A missing row or missing event data starts from an empty list.
                List<CompartmentEvent> events = compartmentEvent?.EventData?.Events ?? new List<CompartmentEvent>();
                CompartmentEvent ce = events.FirstOrDefault(e =>
                    e.EventAction == (int)eventLog.Action && e.SecondaryId == secondaryId);
                if (ce == null)
                {
                    events.Add(new CompartmentEvent
                    {
                        EventAction = (int)eventLog.Action,
                        SecondaryId = secondaryId,
                        TimeStamp = eventLog.EventTime
                    });
                }
                else
                {
                    ce.TimeStamp = eventLog.EventTime;
                }

                WcfCompartmentEvent updatedCompartmentEvent = new WcfCompartmentEvent(compartmentId, events);
                CompartmentEventDb compartmentEventDb = new CompartmentEventDb(con);
                // The row is inserted when none was read and updated otherwise; both write the
                // complete event list.
                if (compartmentEvent == null)
                {
                    compartmentEventDb.Add(updatedCompartmentEvent);
                }
                else
                {
                    compartmentEventDb.Update(updatedCompartmentEvent);
                }
            }
        }
    }
}
