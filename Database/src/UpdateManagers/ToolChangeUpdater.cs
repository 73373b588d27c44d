/*
 * Applies a batch of tool change updates to the database and records the pending updates and event
 * logs that follow from them. The constructor wraps each WcfToolChangeUpdate in a private
 * UpdateCache entry. ManageUpdate then runs a fixed pipeline over that shared list: load each
 * tool's current state, add kit children and parents that the changes touch, resolve or create
 * master and default tool records for new tools, build one WcfToolUpdate per entry, compute
 * statuses, execute them through ToolUpdater, apply compartment changes, and write pending
 * updates. mUpdateCache grows during the pipeline, and mNextLocalToolId, mEventLogs and
 * ResultingPendingUpdates are shared across the steps. LogChanges only returns what ManageUpdate
 * collected, so ManageUpdate has to run before it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    /// <summary>
    /// Handles one batch per instance. ResultingPendingUpdates stays null until ManageUpdate runs,
    /// and mEventLogs is appended to rather than cleared, so running ManageUpdate twice on the same
    /// instance adds the events a second time.
    /// </summary>
    public class ToolChangeUpdater : IDbUpdateManager
    {
        /// <summary>
        /// Per-update working state: the incoming change, a snapshot of the tool before the change,
        /// the WcfToolUpdate built from them, whether a local id was assigned, and the memoized
        /// issue behavior. Id reads through ChangeUpdate, so an entry for a new tool reports -1
        /// until CreateToolUpdates gives it a local id.
        /// </summary>
        private class UpdateCache : I_IdObject
        {
            /// <summary>
            /// The id callback is optional here. AddNewChildrenToUpdateCache sets it afterwards for
            /// generated kit children.
            /// </summary>
            public UpdateCache(WcfToolChangeUpdate update,
                               Action<WcfToolChangeUpdate> postIdAssignAction = null)
            {
                ChangeUpdate = update;
                PostIdAssignAction = postIdAssignAction;
            }

            /// <summary>
            /// Not stored separately, so the value changes as soon as CreateToolUpdates writes a
            /// new id into ChangeUpdate.Id.
            /// </summary>
            public int Id { get { return ChangeUpdate.Id; } }
            public WcfToolChangeUpdate ChangeUpdate { get; }
            /// <summary>
            /// Invoked from the finally block in CreateToolUpdates, after any id assignment. It
            /// also runs when the entry is skipped by a cancelled issue or when building its update
            /// throws.
            /// </summary>
            public Action<WcfToolChangeUpdate> PostIdAssignAction { get; set; }

            /// <summary>
            /// Null either for a new tool or before LoadPreviousTools has run. IsPreviousToolValid
            /// tells these two cases apart.
            /// </summary>
            public WcfToolUpdate PreviousTool { get; private set; }
            public bool IsPreviousToolValid { get; private set; }
            /// <summary>
            /// Marks the entry as loaded even when previousTool is null. This stops repeated
            /// LoadPreviousTools calls from querying new tools (id -1) again.
            /// </summary>
            public void PreviousToolSet(WcfToolUpdate previousTool)
            {
                PreviousTool = previousTool;
                IsPreviousToolValid = true;
            }

            /// <summary>
            /// Null until CreateToolUpdates fills it in. Entries whose update was cancelled keep
            /// null and are left out of execution, statuses and logging.
            /// </summary>
            public WcfToolUpdate ToolUpdate { get; set; }

            /// <summary>
            /// Set when CreateToolUpdates assigns a fresh local id. HandlePendingUpdates uses it to
            /// choose between inserting pending rows and updating them for the device.
            /// </summary>
            public bool NewLocalTool { get; set; }

            /// <summary>
            /// Computed once and memoized. The first call decides the value, and later calls ignore
            /// the lists passed to them. Precedence: NewToolMasterInfo, then the master tool, then
            /// the default tool, then a master-tool lookup by this entry's tool id. If every source
            /// yields null, reading Value throws InvalidOperationException. The optional lists let
            /// HandleMasterAndDefaultTools supply in-memory records, including ones it just
            /// created, instead of querying per entry.
            /// </summary>
            public IssueBehavior GetIssueBehavior(DbConnection dbConnection,
                                                  IUserDefinedFieldCacheProvider udfCache,
                                                  List<WcfMasterTool> masterTools = null,
                                                  List<WcfDefaultTool> defaultTools = null)
            {
                if (!mIssueBehavior.HasValue)
                {
                    mIssueBehavior = ChangeUpdate.NewToolMasterInfo?.IssueBehavior ??
                                     GetIssueBehaviorFromMasterTool(masterTools, dbConnection, udfCache) ??
                                     GetIssueBehaviorFromDefaultTool(defaultTools, dbConnection) ??
                                     new WcfMasterToolGetter(dbConnection, udfCache)
                                         .GetByToolId(ChangeUpdate.Id)?.IssueBehavior;
                }

                return mIssueBehavior.Value;
            }

            /// <summary>
            /// Takes the first positive master id from the built ToolUpdate, then the incoming
            /// ToolChange, then the previous snapshot. Null and -1 are both skipped. For example,
            /// ToolUpdate null, ToolChange.MasterToolID -1 and previous MasterToolID 42 give 42.
            /// The lookup checks the supplied list first and queries the database only when the
            /// list is absent or lacks that id.
            /// </summary>
            private IssueBehavior? GetIssueBehaviorFromMasterTool(List<WcfMasterTool> itemCache,
                                                                  DbConnection dbConnection,
                                                                  IUserDefinedFieldCacheProvider udfCache)
            {
                List<int?> possibleMasterToolIds = new List<int?>
                                                   {
                                                       ToolUpdate?.Tool?.MasterToolID,
                                                       ChangeUpdate.ToolChange?.MasterToolID,
                                                       PreviousTool?.Tool?.MasterToolID
                                                   };

                // FirstOrDefault over int? returns null when no candidate is positive, because a
                // null id fails the > 0 test.
                int? masterToolId = possibleMasterToolIds.FirstOrDefault(id => id > 0);
                if (!masterToolId.HasValue)
                    return null;

                WcfMasterTool masterTool = itemCache?.GetById(masterToolId.Value);
                if (masterTool == null)
                {
                    masterTool = new WcfMasterToolGetter(dbConnection, udfCache)
                                     .GetByPrimaryKey(masterToolId.Value);
                }

                return masterTool?.IssueBehavior;
            }

            /// <summary>
            /// Same candidate order and cache-then-database lookup as the master tool path, applied
            /// to DefaultToolID. It is only reached when the master path returned null.
            /// </summary>
            private IssueBehavior? GetIssueBehaviorFromDefaultTool(List<WcfDefaultTool> itemCache,
                                                                   DbConnection dbConnection)
            {
                List<int?> possibleDefaultToolIds = new List<int?>
                                                    {
                                                        ToolUpdate?.Tool?.DefaultToolID,
                                                        ChangeUpdate.ToolChange?.DefaultToolID,
                                                        PreviousTool?.Tool?.DefaultToolID
                                                    };

                int? defaultToolId = possibleDefaultToolIds.FirstOrDefault(id => id > 0);
                if (!defaultToolId.HasValue)
                    return null;

                WcfDefaultTool defaultTool = itemCache?.GetById(defaultToolId.Value);
                if (defaultTool == null)
                    defaultTool = new WcfDefaultToolGetter(dbConnection).GetByPrimaryKey(defaultToolId.Value);

                return defaultTool?.IssueBehavior;
            }

            /// <summary>
            /// Backing store for the memoized behavior. Null means not computed yet, not "no
            /// behavior".
            /// </summary>
            private IssueBehavior? mIssueBehavior;
        }

        /// <summary>
        /// Starts as one entry per incoming update, in input order. Later steps append parents and
        /// unchanged children, and insert generated kit children at the front. Several steps look
        /// entries up by Id, so two entries with the same positive id would shadow each other.
        /// </summary>
        private readonly List<UpdateCache> mUpdateCache;
        private readonly EventLogInfo mEventLogInfo;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Set at the start of CreateToolUpdates and advanced both there and by
        /// CreatePhantomToolPair, so new tools and phantom tools in one batch draw from one
        /// sequence.
        /// </summary>
        private int mNextLocalToolId;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.DbToolChangeManager;
        /// <summary>
        /// Filled by ManageUpdate, GetUpdatedToolIssue and HandleCompartmentUpdate. LogChanges
        /// returns this same list.
        /// </summary>
        private readonly List<WcfEventLog> mEventLogs = new List<WcfEventLog>();
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        /// <summary>
        /// Only wraps the updates. Nothing is read from the database until Validate or ManageUpdate
        /// is called.
        /// </summary>
        public ToolChangeUpdater(List<WcfToolChangeUpdate> updates,
                                 EventLogInfo eventLogInfo,
                                 IUserDefinedFieldCacheProvider userDefinedFieldCache)
        {
            mUdfCache = userDefinedFieldCache;
            mUpdateCache = updates.Select(u => new UpdateCache(u)).ToList();
            mEventLogInfo = eventLogInfo;
        }

        /// <summary>
        /// Fixed label used by the update-manager interface when describing this manager.
        /// </summary>
        public string GetUpdateType() { return "ToolChangeUpdater"; }

        /// <summary>
        /// With one update this gives that update's own LogInfo text. With several it gives a
        /// count, for example "Number of updates = 3".
        /// </summary>
        public string GetUpdateInfo()
        {
            if (mUpdateCache.Count == 0)
                return "(Empty)";

            return mUpdateCache.Count == 1
                       ? mUpdateCache.First().ChangeUpdate.LogInfo()
                       : $"Number of updates = {mUpdateCache.Count}";
        }

        /// <summary>
        /// Counts entries whose previous snapshot is loaded, so the result is only meaningful after
        /// ManageUpdate. For example, three entries of which one is a new tool give "Number of
        /// previous tools / updates = 2 / 3". Entries added by kit handling are counted too.
        /// </summary>
        public string GetPreviousInfo()
        {
            if (mUpdateCache.Count > 1)
            {
                int validCount = mUpdateCache.Count(u => u.PreviousTool != null);
                return $"Number of previous tools / updates = {validCount} / {mUpdateCache.Count}";
            }

            return mUpdateCache.Count == 1
                       ? mUpdateCache.First().PreviousTool?.LogInfo() ?? "(Empty)"
                       : "(Empty)";
        }

        /// <summary>
        /// The events were already built during ManageUpdate. logInfo is not used, and the caller
        /// gets the live list.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // changeEventLogs are logged in ManageUpdate(), you can't just stick it in
            // logInfo.ChangeEventLogs, because if some tool is handled by a parent tool,
            // the list needs to be cleared so they aren't logged again.

            return mEventLogs;
        }

        /// <summary>
        /// Validates only the incoming change objects. Kit children, parents and master or default
        /// records added later in ManageUpdate are not part of this check.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfToolChangeUpdateValidator.Validate(mUpdateCache.Select(u => u.ChangeUpdate),
                                                         logInfo.DbConnection, mUdfCache);
        }

        /// <summary>
        /// Step order matters. Kit expansion needs previous snapshots. Master and default ids must
        /// be set before new tools are built. Kit statuses read the children's built updates.
        /// Compartments need final tool ids. Logging compares against the snapshots taken first.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            // Created before any step because CreatePhantomToolPair and DestroyPhantomToolPair,
            // called from CreateToolUpdates, add to this list directly.
            ResultingPendingUpdates = new List<WcfPendingUpdate>();
            // Only the original entries exist at this point. Later steps call LoadPreviousTools
            // again for the entries they add.
            LoadPreviousTools(logInfo.DbConnection);

            // internally adds new tools and tool statuses, to the updateCache when needed for some events...
            List<WcfPendingUpdate> parentChildPendingUpdates =
                HandleParentChildSpecialFunctions(logInfo.DbConnection);

            // Must come before CreateToolUpdates, which copies ToolChange, including the master
            // and default ids filled in here, into each WcfToolUpdate.
            List<WcfPendingUpdate> masterDefaultPendingUpdates =
                HandleMasterAndDefaultTools(logInfo.DbConnection);

            // One cached getter shared by issue-return logging and ToolChangeLogger, so repeated
            // parent location lookups in one batch hit the cache.
            Func<int?, int?> parentLoggingIdGetter =
                new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();

            List<UpdateCache> updatesToExecute = CreateToolUpdates(logInfo, parentLoggingIdGetter);
            // Run as a separate pass after all updates are built, because kit status checks read
            // the children's ToolUpdate.IssuedTool.
            AddUpdatedToolStatuses(logInfo.DbConnection, updatesToExecute);
            // Compartment assignment follows execution so that new tools already carry their local
            // ids in ChangeUpdate.Id.
            ExecuteToolUpdates(logInfo, updatesToExecute);
            HandleCompartmentUpdate(logInfo);

            // Master/default pending updates go in as new rows together with new tools. Kit parent
            // pending updates are updated for the device together with existing tools.
            HandlePendingUpdates(logInfo.DbConnection, updatesToExecute,
                                 masterDefaultPendingUpdates, parentChildPendingUpdates);

            // Logs only entries that were executed, diffing each change against its snapshot taken
            // before any step changed it.
            mEventLogs.AddRange(updatesToExecute.SelectMany(
                                    ute => ToolChangeLogger.LogChanges(ute.ChangeUpdate, ute.PreviousTool,
                                                                       parentLoggingIdGetter,
                                                                       logInfo, mEventLogInfo,
                                                                       mUdfCache)));
        }

        /// <summary>
        /// Fills PreviousTool for every entry not yet loaded, so it can be called again after new
        /// entries are added. Entries already loaded are not touched. Id -1 is stored as a null
        /// snapshot. Any other id must exist in the database, or the whole batch fails with a
        /// validation error for that id.
        /// </summary>
        private void LoadPreviousTools(DbConnection dbConnection)
        {
            WcfToolGetter toolGetter = new WcfToolGetter(dbConnection, null);
            WcfToolMaintenanceGetter maintenanceGetter = new WcfToolMaintenanceGetter(dbConnection, null);
            WcfToolStatusGetter statusGetter = new WcfToolStatusGetter(dbConnection, null);
            IssuedToolDb issuedToolDb = new IssuedToolDb(dbConnection);
            WcfToolsParentChildGetter kitToolGetter = new WcfToolsParentChildGetter(dbConnection, null);

            foreach (UpdateCache tool in mUpdateCache.Where(t => !t.IsPreviousToolValid).ToList())
            {
                // -1 marks a tool that does not exist yet.
                if (tool.ChangeUpdate.Id == -1)
                {
                    tool.PreviousToolSet(null); // not an update
                    continue;
                }

                int toolId = tool.ChangeUpdate.Id;
                WcfTool wcfTool = toolGetter.GetByPrimaryKey(toolId);
                // Raised before any database change in this pipeline, so a missing tool stops the
                // batch at this point.
                if (wcfTool == null)
                {
                    throw new ToolControlValidationException(ConditionLocations.DbToolChangeManagerLoadPreviousTools,
                                                             new List<ValidationError>
                                                             {
                                                                 new ValidationError(tool.Id,
                                                                                     ValidationErrorTypes
                                                                                         .CannotOperateOnToolDoesNotExist,
                                                                                     FieldTypes.ToolId)
                                                             });
                }

                // The snapshot carries the current quantity, pocket, maintenances, statuses,
                // issued tool and kit children. UpdateIssuedTool is true because the issued tool
                // is part of the snapshot even when it is null.
                tool.PreviousToolSet(new WcfToolUpdate
                                     {
                                         ToolID = toolId,
                                         Tool = wcfTool,
                                         QuantityUpdate = wcfTool.Quantity,
                                         PocketIdUpdate = wcfTool.PocketID,
                                         ToolMaintenances = maintenanceGetter.FilterByToolId(toolId).ToArray(),
                                         ToolStatuses = statusGetter.FilterByToolId(toolId).ToArray(),
                                         UpdateIssuedTool = true,
                                         IssuedTool = issuedToolDb.GetById(toolId),
                                         KitTools = kitToolGetter.FilterByParentId(toolId).ToArray()
                                     });
            }
        }

        #region Parent - Child Related Functions

        /// <summary>
        /// Order: pending updates for affected kit parents are computed against the parent-child
        /// rows as loaded, before any new links exist. Then new children are generated, parents of
        /// changed children are pulled in, and kit children are aligned to their parents' home
        /// locations.
        /// </summary>
        private List<WcfPendingUpdate> HandleParentChildSpecialFunctions(DbConnection dbConnection)
        {
            // Loaded once and shared by the two steps that need the existing links.
            List<WcfToolsParentChild> parentChilds = new WcfToolsParentChildGetter(dbConnection, null).GetAll();
            List<WcfPendingUpdate> affectedParentPendingUpdates = GetAffectedKitPendingUpdates(parentChilds);
            AddNewChildrenToUpdateCache(dbConnection, mUpdateCache);
            CheckForKitChildChangesThatAffectParent(dbConnection, parentChilds);
            AddChildrenToUpdateCacheWithParentUpdates(dbConnection);
            return affectedParentPendingUpdates;
        }

        /// <summary>
        /// Takes every entry that carries a KitTools array and collects both its listed child ids
        /// and its own id. Ids that are null or not positive are dropped, which excludes new
        /// children and new kits. Each remaining id is expanded through GetFamily, and one
        /// ToolsParentChild pending update is made per distinct ParentId found.
        /// </summary>
        private List<WcfPendingUpdate> GetAffectedKitPendingUpdates(List<WcfToolsParentChild> parentChilds)
        {
            // One timestamp for the whole set, so these pending updates share an update time.
            DateTime timeUpdate = DateTime.UtcNow;

            List<UpdateCache> kits = mUpdateCache
                                     .Where(uc => uc.ChangeUpdate?.KitTools != null)
                                     .ToList();

            List<WcfPendingUpdate> updates =
                kits
                    .SelectMany(uc => uc.ChangeUpdate.KitTools.Select(tpc => tpc.ChildId))
                    .Concat(kits.Select(ak => ak.Id).Cast<int?>())
                    .Where(id => id > 0)
                    .Distinct()
                    .SelectMany(id => parentChilds.GetFamily(id.Value))
                    .Select(tpc => tpc.ParentId)
                    .Distinct()
                    .Select(id =>
                                new WcfPendingUpdate(PendingUpdateTypes.ToolsParentChild, id,
                                                     mEventLogInfo.DeviceLocationId, timeUpdate))
                    .ToList();

            return updates;
        }

        // parent tools are defined as "Tool Kit", some bit flag on ToolType
        // children are any tool.  Uniqueness is satisified by MasterToolId, so you can only add
        // one tool per MasterToolId.  Example, 75 54321 is the tool kit master tool.  Its children are 01, 02,
        // 03 & 04 the generic numbers {54321-01)...{54321-04} 
        // After the updates are complete, iterate through parent tool master tool ids.  If they don't
        // exist, create them based on the metadata of the master id they reference.
        private void AddNewChildrenToUpdateCache(DbConnection dbConnection,
                                                 List<UpdateCache> updateCaches)
        {
            // create and link new tools to parent tools, after parent tool is created and its id is assigned...
            List<UpdateCache> newParentTools =
                updateCaches.Where(u => u.ChangeUpdate.KitTools?.Any(kt => !kt.ChildId.HasValue) == true)
                            .ToList();

            // Only kits with at least one link lacking a ChildId are visited. Each missing child
            // becomes a new cache entry placed at the front of mUpdateCache. That entry is built
            // either from the supplied NewChildTool or from the link's ChildMasterId at the
            // parent's locations.
            foreach (UpdateCache updtCache in newParentTools)
            {
                // For a new kit PreviousTool is null, so the location has to come from ToolChange.
                int deviceLocationId = updtCache.ChangeUpdate.ToolChange?.DeviceLocationID
                                       ?? updtCache.PreviousTool.Tool.DeviceLocationID;

                int homeLocationId = updtCache.ChangeUpdate.ToolChange?.HomeLocationID
                                     ?? updtCache.PreviousTool.Tool.HomeLocationID;

                // Copied with ToList because the recursive call below works on the newly inserted
                // entry and also changes the shared cache.
                foreach (WcfToolsParentChild kt in updtCache.ChangeUpdate.KitTools
                                                            .Where(kt => kt.ChildId == null).ToList())
                {
                    UpdateCache childUpdtCache;

                    if (kt.NewChildTool == null)
                    {
                        // The generated tool and its change update get -1 ids, which makes
                        // LoadPreviousTools give it a null snapshot and CreateToolUpdates assign
                        // it a local id.
                        childUpdtCache =
                            new UpdateCache(new WcfToolChangeUpdate(-1,
                                                                    new WcfTool(kt.ChildMasterId.Value, -1,
                                                                                deviceLocationId,
                                                                                homeLocationId, null, -1)));

                        // if the kit is not durable, don't add durable quantities
                        if (!childUpdtCache.GetIssueBehavior(dbConnection, mUdfCache).IsDurable())
                        {
                            // The durability check memoizes the child's issue behavior here,
                            // worked out without caches from its master tool id. Later calls with
                            // caches keep this value.
                            childUpdtCache.ChangeUpdate.ToolChange.Quantity = 0;
                        }
                    }
                    else
                    {
                        // The supplied NewChildTool is used as it stands, including any quantity
                        // it carries.
                        childUpdtCache = new UpdateCache(kt.NewChildTool);
                    }

                    // The lambda captures this link, so assigning the child's local id writes it
                    // into the parent's KitTools entry. That lets the parent's parent-child rows
                    // point at the newly created tool.
                    childUpdtCache.PostIdAssignAction = u => kt.ChildId = u.ToolChange.ID;
                    // Inserting at index 0 makes CreateToolUpdates reach the child before its
                    // parent, so ChildId is already filled when the parent's update is built.
                    mUpdateCache.Insert(0, childUpdtCache);

                    // for new tools automatically being added, this needs to be be done recursively....
                    // when adding a new tool that is also a parent
                    AddNewChildrenToUpdateCache(dbConnection, new List<UpdateCache> { childUpdtCache });
                }
            }
        }

        /// <summary>
        /// <p> Goes thorugh the updateCahee and checks if the update contains any data that affects
        /// the parent tool in some way.  If it does, the parent which isn't already part of the updateCache,
        /// gets an update applied and added to the cache without IDs set in fields (this needs to be done
        /// later). </p>
        /// <p> Applying the update implies changing the ToolStatusChanges, or any quantity types, e.g.
        /// QuantityChange, or ToolChange.Quantity, or ToolChange.Deactivated ... </p>
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="parentChilds"></param>
        private void CheckForKitChildChangesThatAffectParent(DbConnection dbConnection,
                                                             List<WcfToolsParentChild> parentChilds)
        {
            // Counts as modifying: an issue change, a quantity change, or a ToolChange whose
            // Quantity or Deactivated differs from the snapshot. For a new tool the snapshot is
            // null, so the comparison with null is true and any ToolChange counts.
            List<UpdateCache> modifyingUpdates =
                mUpdateCache.Where(uc => uc.ChangeUpdate.IssuedToolChange != null
                                         || uc.ChangeUpdate.QuantityChange != null
                                         || (uc.ChangeUpdate.ToolChange != null &&
                                             (uc.ChangeUpdate.ToolChange.Quantity != uc.PreviousTool?.Tool.Quantity
                                              || uc.ChangeUpdate.ToolChange.Deactivated !=
                                                 uc.PreviousTool?.Tool.Deactivated)))
                            .ToList();

            // if there is not special update, return...
            if (modifyingUpdates.Count == 0)
                return;

            // Each modifying entry's id is looked up among the existing links. Parents that are
            // already in the cache are skipped, as is a tool with no link found. The rest are
            // gathered as distinct parent ids.
            List<int> parentIdsWithUpdates = modifyingUpdates
                                             .Select(uc => parentChilds.GetById(uc.Id))
                                             .Where(pc => pc != null && mUpdateCache.GetById(pc.ParentId) == null)
                                             .Select(pc => pc.ParentId)
                                             .Distinct()
                                             .ToList();

            foreach (int parentId in parentIdsWithUpdates)
            {
                // The parent is added with a null ToolChange. It changes no tool fields, but
                // getting its own pass lets later steps recompute its kit statuses and record
                // pending updates for it.
                mUpdateCache
                    .Add(new UpdateCache(new WcfToolChangeUpdate(parentId, null)));
            }

            // reload previous tool data to the cache...
            if (parentIdsWithUpdates.Count > 0)
                LoadPreviousTools(dbConnection);
        }

        /// <summary>
        /// <p> Searches the updateCache for ToolsWithUpdates that have an issueBehavior for unique parents.
        /// The update cache is traversed in a recursive manner. Any unique parents that don't exist in the
        /// update cache, get fabricated and added to the cache. </p>
        /// </summary>
        /// <param name="dbConnection"></param>
        private void AddChildrenToUpdateCacheWithParentUpdates(DbConnection dbConnection)
        {
            // Walks kits level by level, starting from every cache entry whose issue behavior is
            // Kit. Each existing child gets the parent's home location. A child that becomes or is
            // found to be a kit is queued for the next level once the current queue is empty.
            WcfToolGetter toolGetter = new WcfToolGetter(dbConnection, null);

            // make a queue of parent tools and check their parents?  Check the parents & children recursively...
            Queue<UpdateCache> parentToolsQueue =
                new Queue<UpdateCache>(mUpdateCache.Where(uc => uc.GetIssueBehavior(dbConnection, mUdfCache)
                                                                == IssueBehavior.Kit));

            // Holds kits found while the current level is being processed. They are queued only
            // after LoadPreviousTools has filled snapshots for the entries added in that level.
            List<UpdateCache> newParentTools = new List<UpdateCache>();

            while (parentToolsQueue.Count > 0)
            {
                UpdateCache parentUpdateCache = parentToolsQueue.Dequeue();
                // Uses the incoming home location first, so a kit moved in this batch passes its
                // new home location to its children.
                int parentHomeLocationId = parentUpdateCache.ChangeUpdate.ToolChange?.HomeLocationID
                                           ?? parentUpdateCache.PreviousTool.Tool.HomeLocationID;

                // Prefers the kit links in the change over the stored ones, so links being
                // replaced in this batch decide which children are aligned.
                WcfToolsParentChild[] kitTools = parentUpdateCache.ChangeUpdate.KitTools
                                                 ?? parentUpdateCache.PreviousTool?.KitTools ??
                                                 new WcfToolsParentChild[0];
                foreach (WcfToolsParentChild child in kitTools)
                {
                    // Skips links whose ChildId is null. Generated children only get their ids
                    // later, in CreateToolUpdates.
                    if (child.ChildId > 0)
                    {
                        UpdateCache updtCache = mUpdateCache.GetById(child.ChildId.Value);

                        // Three outcomes for a child already in the cache: its ToolChange is
                        // edited, a ToolChange is made from its snapshot, or nothing changes. In
                        // the last case updtCache is set to null so the child is not checked as a
                        // kit.
                        if (updtCache != null)
                        {
                            if (updtCache.ChangeUpdate.ToolChange != null)
                            {
                                if (updtCache.ChangeUpdate.ToolChange.HomeLocationID != parentHomeLocationId)
                                {
                                    // Edits the change already in the batch, so the child's other
                                    // changes still go through together with the relocation.
                                    updtCache.ChangeUpdate.ToolChange.HomeLocationID = parentHomeLocationId;
                                }
                                else
                                {
                                    updtCache = null;
                                }
                            }
                            else if (updtCache.PreviousTool.Tool.HomeLocationID != parentHomeLocationId)
                            {
                                // The child had no field changes, so a copy of its current tool
                                // with the parent's home location becomes its change.
                                updtCache.ChangeUpdate.ToolChange =
                                    new WcfTool(updtCache.PreviousTool.Tool)
                                    { HomeLocationID = parentHomeLocationId };
                            }
                            else
                            {
                                updtCache = null;
                            }
                        }
                        else
                        {
                            // A child not in the cache is read from the database. It is added to
                            // the cache whether or not its home location differs, and a null tool
                            // means no field change.
                            WcfTool tool = toolGetter.GetByPrimaryKey(child.ChildId.Value);

                            if (tool.HomeLocationID != parentHomeLocationId)
                                tool.HomeLocationID = parentHomeLocationId;
                            else
                                tool = null;

                            // This entry has no snapshot yet. LoadPreviousTools fills it once the
                            // current level ends.
                            updtCache = new UpdateCache(new WcfToolChangeUpdate(child.ChildId.Value, tool));
                            mUpdateCache.Add(updtCache);
                        }

                        // For a newly added entry without a snapshot, this memoized issue behavior
                        // is worked out from the loaded tool's master id or, when the tool was set
                        // to null, by looking up the master tool by tool id.
                        if (updtCache != null && updtCache.GetIssueBehavior(dbConnection, mUdfCache) ==
                            IssueBehavior.Kit
                            && !parentToolsQueue.Contains(updtCache))
                        {
                            newParentTools.Add(updtCache);
                        }
                    }
                }

                // A level is finished. Snapshots are loaded before the next level's kits are
                // queued, because reading their home location and stored kit links needs
                // PreviousTool.
                if (parentToolsQueue.Count == 0)
                {
                    LoadPreviousTools(dbConnection);
                    newParentTools.ForEach(ptrc => parentToolsQueue.Enqueue(ptrc));
                    newParentTools.Clear();
                }
            }
        }

        #endregion

        /// <summary>
        /// Resolves master and default tool ids for entries whose ToolChange.ID is -1, creating
        /// records where none match. Next local ids are 1 plus the larger of the pending-update
        /// maximum and the largest existing id below 100000. For example, default ids 5, 12 and
        /// 100200 with a pending maximum of 15 give max(15, 12) + 1 = 16. DefaultIfEmpty makes an
        /// empty set count as 0.
        /// </summary>
        private List<WcfPendingUpdate> HandleMasterAndDefaultTools(DbConnection dbConnection)
        {
            PendingUpdateDb pendingDb = new PendingUpdateDb(dbConnection);
            DefaultToolDb defaultToolDb = new DefaultToolDb(dbConnection, false);
            List<WcfDefaultTool> defaultTools = new WcfDefaultToolGetter(dbConnection, null).GetAll();
            int maxDefaultId =
                1
                + Math.Max(pendingDb.GetMaxLocalId(PendingUpdateTypes.DefaultTools),
                           defaultTools.Select(dt => dt.Id).Where(id => id < 100000).DefaultIfEmpty().Max());

            // New records are also appended to the in-memory lists, so a later entry in this batch
            // with the same part number and issue behavior reuses them instead of creating
            // another.
            var defaultsToAdd = new List<WcfDefaultTool>();

            MasterToolDb masterToolDb = new MasterToolDb(dbConnection, false, mUdfCache);
            List<WcfMasterTool> masterTools =
                new WcfMasterToolGetter(dbConnection, mUdfCache)
                    .GetAll();
            int maxMasterId =
                1
                + Math.Max(pendingDb.GetMaxLocalId(PendingUpdateTypes.MasterTools),
                           masterTools.Select(mt => mt.Id).Where(id => id < 100000).DefaultIfEmpty().Max());
            var mastersToAdd = new List<WcfMasterTool>();

            var pendingUpdates = new List<WcfPendingUpdate>();

            foreach (UpdateCache updateCache in mUpdateCache)
            {
                WcfToolChangeUpdate update = updateCache.ChangeUpdate;
                // Covers both a null ToolChange, where the comparison with -1 is true, and
                // existing tools, so only new tools get resolved.
                if (update.ToolChange?.ID != -1)
                    continue;

                // The master is known and the default is not. A default with the master's part
                // number and issue behavior is reused, or a new one pointing at this master is
                // created and announced with a DefaultTools pending update. When both ids are set,
                // none of the branches applies.
                if (update.ToolChange.MasterToolID != -1 && update.ToolChange.DefaultToolID == -1)
                {
                    WcfMasterTool masterTool = masterTools.GetById(update.ToolChange.MasterToolID);
                    WcfDefaultTool defaultTool =
                        defaultTools.GetByPartNumberIssueBehavior(masterTool.PartNumber,
                                                                  masterTool.IssueBehavior);

                    if (defaultTool != null)
                    {
                        update.ToolChange.DefaultToolID = defaultTool.Id;
                    }
                    else
                    {
                        defaultTool = new WcfDefaultTool(maxDefaultId++,
                                                         masterTool.PartNumber,
                                                         masterTool.Description,
                                                         masterTool.Id,
                                                         masterTool.IssueBehavior);
                        defaultsToAdd.Add(defaultTool);
                        defaultTools.Add(defaultTool);
                        update.ToolChange.DefaultToolID = defaultTool.Id;

                        pendingUpdates.Add(new WcfPendingUpdate
                                           {
                                               UpdateId = defaultTool.Id,
                                               TimeUpdated = DateTime.UtcNow,
                                               LocationId = update.ToolChange.DeviceLocationID,
                                               UpdateType = PendingUpdateTypes.DefaultTools
                                           });
                    }
                }
                else if (update.ToolChange.MasterToolID == -1 && update.ToolChange.DefaultToolID != -1)
                {
                    WcfDefaultTool defaultTool = defaultTools.GetById(update.ToolChange.DefaultToolID);
                    update.ToolChange.MasterToolID = defaultTool.MasterIdDefault;
                }
                else if (update.ToolChange.MasterToolID == -1 && update.ToolChange.DefaultToolID == -1)
                {
                    WcfDefaultTool defaultTool =
                        defaultTools.GetByPartNumberIssueBehavior(update.NewToolMasterInfo.PartNumber,
                                                                  update.NewToolMasterInfo.IssueBehavior);
                    if (defaultTool != null)
                    {
                        update.ToolChange.DefaultToolID = defaultTool.Id;
                        update.ToolChange.MasterToolID = defaultTool.MasterIdDefault;
                    }
                    else
                    {
                        WcfMasterTool masterTool =
                            new WcfMasterTool
                            {
                                Id = maxMasterId++,
                                PartNumber = update.NewToolMasterInfo.PartNumber,
                                Description = update.NewToolMasterInfo.Description,
                                IssueBehavior = update.NewToolMasterInfo.IssueBehavior,
                                IssueUnit = update.NewToolMasterInfo.UnitsId
                            };

                        mastersToAdd.Add(masterTool);
                        masterTools.Add(masterTool);
                        update.ToolChange.MasterToolID = masterTool.Id;

                        defaultTool = new WcfDefaultTool(maxDefaultId++, masterTool.PartNumber,
                                                         masterTool.Description, masterTool.Id,
                                                         masterTool.IssueBehavior);
                        defaultsToAdd.Add(defaultTool);
                        defaultTools.Add(defaultTool);
                        update.ToolChange.DefaultToolID = defaultTool.Id;

                        pendingUpdates.Add(new WcfPendingUpdate
                                           {
                                               UpdateId = defaultTool.Id,
                                               TimeUpdated = DateTime.UtcNow,
                                               LocationId = update.ToolChange.DeviceLocationID,
                                               UpdateType = PendingUpdateTypes.DefaultTools
                                           });
                    }
                }
            }

            // The counters hold the next free id, so the check fails once an id of 100000 or more
            // has been handed out. It runs before anything is saved, so on failure neither list is
            // written.
            if (maxDefaultId > 100000 || maxMasterId > 100000)
            {
                throw new ToolControlValidationException(ConditionLocations.DbToolChangeManager,
                                                         new List<ValidationError>
                                                         {
                                                             new ValidationError(-1,
                                                                                 ValidationErrorTypes
                                                                                     .UpdateError,
                                                                                 FieldTypes.Default,
                                                                                 details:
                                                                                 $"Maximum new id > {100000}")
                                                         });
            }

            if (mastersToAdd.Count > 0)
            {
                masterToolDb.Add(mastersToAdd);
            }

            if (defaultsToAdd.Count > 0)
            {
                defaultToolDb.Add(defaultsToAdd);
            }

            // Primes every entry's issue behavior with the in-memory lists, which include records
            // created above. Entries whose behavior was memoized during kit handling keep their
            // earlier value.
            mUpdateCache.ForEach(uc => uc.GetIssueBehavior(dbConnection, mUdfCache, masterTools, defaultTools));
            return pendingUpdates;
        }

        #region Create Updates

        /// <summary>
        /// Builds one WcfToolUpdate per cache entry. Existing tools get merged maintenances,
        /// assignments, issue state, kept pocket and quantity. New tools get the next local id. The
        /// first id is the larger of the database's next available local id and the pending maximum
        /// plus one. For example, 120 and 117 + 1 give 120.
        /// </summary>
        private List<UpdateCache> CreateToolUpdates(LogInfo logInfo, Func<int?, int?> parentLoggingIdGetter)
        {
            PendingUpdateDb pendingUpdateDb = new PendingUpdateDb(logInfo.DbConnection);

            mNextLocalToolId = Math.Max(
                new WcfToolGetter(logInfo.DbConnection, null).GetNextAvailableLocalId(),
                pendingUpdateDb.GetMaxLocalToolId() + 1);

            foreach (UpdateCache updateCache in mUpdateCache)
            {
                WcfToolChangeUpdate update = updateCache.ChangeUpdate;

                try
                {
                    WcfToolUpdate previousTool = updateCache.PreviousTool;
                    List<WcfToolMaintenance> updatedMaintenance = null;
                    List<int> updatedAssignIds = null;
                    WcfIssuedTool updatedIssue = null;

                    // A non-null snapshot means an existing tool. LoadPreviousTools has already
                    // run for every entry, so null here means a new tool.
                    if (previousTool != null) // edittting an existing tool
                    {
                        updatedMaintenance = GetUpdatedToolMaintenances(update, previousTool);
                        updatedAssignIds = GetUpdatedAssignedToolInfo(update, logInfo.DbConnection);
                        updatedIssue = GetUpdatedToolIssue(logInfo, updateCache, parentLoggingIdGetter,
                                                            out bool cancelUpdate);
                        // A full phantom return has already deactivated the phantom and logged it.
                        // The continue still runs the finally block, leaving ToolUpdate null so
                        // this entry is not executed.
                        if (cancelUpdate)
                            continue;

                        // A pocket is only changed through PocketIdUpdate. A differing PocketID in
                        // ToolChange is reset to the stored one so the tool row does not move it.
                        if (update.ToolChange != null && update.PocketIdUpdate == null &&
                            update.ToolChange.PocketID != previousTool.Tool.PocketID)
                        {
                            update.ToolChange.PocketID = previousTool.Tool.PocketID;
                        }

                        // An issue of a non-durable item with no explicit quantity change uses up
                        // stock. For example, issuing 3 gives QuantityChange -3.
                        if (update.QuantityChange == null &&
                            update.IssuedToolChange != null &&
                            !update.IssuedToolChange.IssuedTool.IssueBehavior.IsDurable())
                        {
                            decimal quantityToIssue = update.IssuedToolChange.QuantityToIssue;
                            if (quantityToIssue > 0)
                                update.QuantityChange = -quantityToIssue;
                        }
                    }
                    else
                    {
                        // A new entry is expected to carry a ToolChange. Its id is written to both
                        // places so that Id, ToolChange.ID and later lookups agree.
                        update.Id = mNextLocalToolId++;
                        update.ToolChange.ID = update.Id;
                        updateCache.NewLocalTool = true;
                    }

                    // QuantityUpdate is an absolute value, the stored quantity plus the change.
                    // For example, 10 + (-3) = 7. UpdateIssuedTool is true for any issue change,
                    // so a null IssuedTool is still passed on as part of the update.
                    updateCache.ToolUpdate = new WcfToolUpdate
                                             {
                                                 ToolID = update.Id,
                                                 Tool = update.ToolChange,
                                                 ToolMaintenances = updatedMaintenance?.ToArray(),
                                                 UpdateIssuedTool = update.IssuedToolChange != null,
                                                 IssuedTool = updatedIssue,
                                                 QuantityUpdate = update.QuantityChange == null
                                                                      ? (decimal?)null
                                                                      : previousTool.Tool.Quantity +
                                                                        update.QuantityChange,
                                                 PocketIdUpdate = update.PocketIdUpdate,
                                                 KitTools = update.KitTools,
                                                 AssignedEmployeeIds = updatedAssignIds?.ToArray()
                                             };
                }
                finally
                {
                    // Runs after the id is assigned, which lets a generated kit child's id reach
                    // its parent's link before the parent entry, placed later in the list, is
                    // built.
                    updateCache.PostIdAssignAction?.Invoke(updateCache.ChangeUpdate);
                }
            }

            // Checked after the loop, so it also covers ids taken by phantom tools created during
            // it.
            if (mNextLocalToolId > 100000)
            {
                throw new ToolControlValidationException(ConditionLocations.DbToolChangeManager,
                                                         new List<ValidationError>
                                                         {
                                                             new ValidationError(-1,
                                                                                 ValidationErrorTypes
                                                                                     .UpdateError,
                                                                                 FieldTypes.Default,
                                                                                 details:
                                                                                 $"maximum new toolId > {100000}")
                                                         });
            }

            // Leaves out entries whose update was cancelled in the loop.
            List<UpdateCache> updateCaches = mUpdateCache.Where(uc => uc.ToolUpdate != null).ToList();
            return updateCaches;
        }

        /// <summary>
        /// Returns the full maintenance list for the tool, or null when nothing changed. Changes
        /// replace stored rows with the same MasterMaintenanceId. Returning a durable item adds one
        /// to Issues on every maintenance that counts issues. For example, a stored row with Issues
        /// 4 becomes 5, even with no explicit maintenance changes.
        /// </summary>
        private List<WcfToolMaintenance> GetUpdatedToolMaintenances(WcfToolChangeUpdate update,
                                                                    WcfToolUpdate previousTool)
        {
            // Assumes ToolMaintenanceChanges is non-null. Counting alone decides whether explicit
            // changes exist.
            bool hasUpdates =
                update.ToolMaintenanceChanges.Count() > 0; // used to determine if previous should be updated

            var toolMaintenances = new List<WcfToolMaintenance>();
            if (previousTool.ToolMaintenances != null)
                toolMaintenances.AddRange(previousTool.ToolMaintenances);

            if (update.IssuedToolChange != null)
            {
                if (update.IssuedToolChange.QuantityToReturn > 0)
                {
                    if (update.IssuedToolChange.IssuedTool.IssueBehavior.IsDurable())
                    {
                        // Counters are raised on both stored and incoming rows because either may
                        // end up in the result. Rows with null Issues are not counted.
                        List<WcfToolMaintenance> maints =
                            toolMaintenances.Where(pm => pm.Issues != null)
                                            .Union(update.ToolMaintenanceChanges.Where(tm => tm.Issues != null))
                                            .ToList();
                        foreach (WcfToolMaintenance toolMaint in maints)
                        {
                            toolMaint.Issues = toolMaint.Issues + 1;
                            hasUpdates = true;
                        }
                    }
                }
            }

            if (hasUpdates)
            {
                // Set so the logger emits a maintenance event even when the only change is the
                // return counter.
                update.ForceMaintenanceUpdateEvent = true;
                // find any updated maintenances, remove them from existing maintenances, and then add
                // them all to the update
                toolMaintenances.RemoveAll(m =>
                                               update.ToolMaintenanceChanges.Any(
                                                   tm => tm.MasterMaintenanceId == m.MasterMaintenanceId));
                toolMaintenances.AddRange(update.ToolMaintenanceChanges);
            }
            else
            {
                // Null rather than the unchanged list, so CreateToolPendingUpdates adds no
                // maintenance pending update.
                toolMaintenances = null;
            }

            return toolMaintenances;
        }

        /// <summary>
        /// Works out the issued-tool record to store. If nothing is issued yet, the new quantity is
        /// issued minus returned, for example 5 - 2 = 3. PhantomConsume creates a phantom instead
        /// and returns null. PhantomKit stores nothing. With an existing issue, a partial return
        /// lowers the quantity, for example 5 - 2 = 3. A full return gives null, and for
        /// PhantomConsume the phantom is destroyed and the parent update cancelled.
        /// </summary>
        private WcfIssuedTool GetUpdatedToolIssue(LogInfo logInfo,
                                                  UpdateCache updateCache,
                                                  Func<int?, int?> parentLoggingIdGetter,
                                                  out bool cancelUpdate)
        {
            WcfToolChangeUpdate update = updateCache.ChangeUpdate;
            WcfToolUpdate previousTool = updateCache.PreviousTool;
            cancelUpdate = false;

            if (update.IssuedToolChange != null)
            {
                var issueBehavior = updateCache.GetIssueBehavior(logInfo.DbConnection, mUdfCache);

                // Assumes a snapshot, which holds because CreateToolUpdates only calls this for
                // existing tools.
                if (previousTool.IssuedTool == null)
                {
                    if (update.IssuedToolChange.QuantityToIssue > 0)
                    {
                        if (issueBehavior == IssueBehavior.PhantomConsume)
                        {
                            update.IssuedToolChange.IssuedTool.Quantity =
                                update.IssuedToolChange.QuantityToIssue
                                - update.IssuedToolChange.QuantityToReturn;

                            if (update.IssuedToolChange.IssuedTool.Quantity > 0)
                            {
                                // The issue is stored against a new phantom tool rather than the
                                // parent. Null is returned so the parent itself carries no issued
                                // record.
                                CreatePhantomToolPair(previousTool, update.IssuedToolChange.IssuedTool,
                                                      logInfo);
                            }

                            return null; // do a special phantom log..., which is the same as a return log
                        }

                        // For PhantomKit, or when the net quantity is not positive, null is
                        // returned with UpdateIssuedTool still set on the built update.
                        if (issueBehavior != IssueBehavior.PhantomKit)
                        {
                            update.IssuedToolChange.IssuedTool.Quantity =
                                update.IssuedToolChange.QuantityToIssue
                                - update.IssuedToolChange.QuantityToReturn;

                            if (update.IssuedToolChange.IssuedTool.Quantity > 0)
                            {
                                return update.IssuedToolChange.IssuedTool;
                            }
                        }
                    }

                    return null;
                }

                // Returning more than the stored issued quantity fails the batch at this point.
                if (previousTool.IssuedTool.Quantity < update.IssuedToolChange.QuantityToReturn)
                {
                    throw new ArgumentOutOfRangeException("Cannot return more than is issued");
                }

                if (previousTool.IssuedTool.Quantity != update.IssuedToolChange.QuantityToReturn)
                {
                    // A zero return keeps the quantity carried by the incoming IssuedTool, which
                    // covers other issue edits such as a release.
                    if (update.IssuedToolChange.QuantityToReturn > 0) // edit issuedTool.Quantity
                        update.IssuedToolChange.IssuedTool.Quantity =
                            previousTool.IssuedTool.Quantity - update.IssuedToolChange.QuantityToReturn;

                    return update.IssuedToolChange.IssuedTool; // release, return ...
                }

                // the full quantity is returned

                if (issueBehavior == IssueBehavior.PhantomConsume)
                {
                    // need a location id
                    WcfIssuedTool issuedTool = previousTool.IssuedTool;
                    // The stored issued record's ToolId is the phantom created by
                    // CreatePhantomToolPair. Its home location drives the parent logging location
                    // for the return event.
                    WcfTool tool = new WcfToolGetter(logInfo.DbConnection, null)
                                   .GetByPrimaryKey(issuedTool.ToolId);
                    int parentLocationId =
                        new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(tool
                                   .HomeLocationID);
                    // The return event is logged under LoggingToolId, together with the original
                    // employee, location, generic and work order.
                    var returnIssuedTool = new WcfIssuedTool
                                           {
                                               EmployeeId = previousTool.IssuedTool.EmployeeId,
                                               ToolId = previousTool.IssuedTool.LoggingToolId,
                                               LocationId = previousTool.IssuedTool.LocationId,
                                               GenericId = previousTool.IssuedTool.GenericId,
                                               WorkOrder = previousTool.IssuedTool.WorkOrder
                                           };

                    // The full stored quantity is passed as both quantity arguments, since
                    // everything issued comes back in one return.
                    mEventLogs.Add(
                        IssuedToolLogBuilder
                            .Returned(logInfo.LogTime, logInfo.EmployeeId, returnIssuedTool, tool
                                          .HomeLocationID,
                                      parentLocationId,
                                      parentLoggingIdGetter(update.IssuedToolChange.IssuedTool.LocationId),
                                      issuedTool.Quantity, issuedTool.Quantity,
                                      mEventLogInfo?.SessionID, mEventLogInfo.DeviceLocationId));

                    // Uses the parent's device location, so the pending update reaches the device
                    // that holds the parent.
                    DestroyPhantomToolPair(previousTool.IssuedTool, previousTool.Tool.DeviceLocationID,
                                           logInfo);
                    cancelUpdate = true; // since the phantom tools have been destroyed, reques this parent tool update not be allowed
                    return null;
                }

                return null;
            }

            return null; // an update without an issued tool change
        }

        /// <summary>
        /// Creates a zero-quantity tool that copies the parent's master, default, locations, user
        /// fields and serial number, and stores the issue against it. The tool is written right
        /// away through its own ToolUpdater, ahead of the batch's execution, and its pending update
        /// is written and recorded directly. parentTool.ToolMaintenances must be non-null.
        /// </summary>
        private void CreatePhantomToolPair(WcfToolUpdate parentTool, WcfIssuedTool issuedTool,
                                           LogInfo logInfo)
        {
            WcfTool pToolHeld = parentTool.Tool;

            // Also checks the database, because ids can be handed out between the start of
            // CreateToolUpdates and this call. For example, database next 120 and counter 118 give
            // 120, and the counter becomes 121.
            int nextToolId = Math.Max(new WcfToolGetter(logInfo.DbConnection, null).GetNextAvailableLocalId(),
                                      mNextLocalToolId);
            mNextLocalToolId = nextToolId + 1;

            var tool = new WcfTool(pToolHeld.MasterToolID, pToolHeld.DefaultToolID, pToolHeld.DeviceLocationID,
                                   pToolHeld.HomeLocationID, null, nextToolId)
                       {
                           Quantity = 0,
                           User01 = pToolHeld.User01,
                           User02 = pToolHeld.User02,
                           SerialNumber = pToolHeld.SerialNumber
                       };

            // Changes the caller's IssuedTool object, so the stored issue points at the phantom.
            issuedTool.ToolId = tool.ID;

            WcfToolUpdate update =
                new WcfToolUpdate
                {
                    ToolID = tool.ID,
                    UpdateIssuedTool = true,
                    IssuedTool = issuedTool,
                    Tool = tool,
                    ToolStatuses = null,
                    ToolMaintenances = parentTool.ToolMaintenances.ToArray()
                };

            new ToolUpdater(update, mUdfCache, false, false)
                .ManageUpdate(logInfo);

            var pendingUp = new WcfPendingUpdate
                            {
                                LocationId = pToolHeld.DeviceLocationID,
                                ToolId = update.Tool.ID,
                                TimeUpdated = DateTime.UtcNow,
                                UpdateType = PendingUpdateTypes.Tools
                            };
            new PendingUpdateDb(logInfo.DbConnection)
                .UpdateForDevice(pendingUp);

            ResultingPendingUpdates.Add(pendingUp);
        }

        /// <summary>
        /// Deactivates the phantom if it still exists. The pending update is written and recorded
        /// whether or not the tool was found.
        /// </summary>
        private void DestroyPhantomToolPair(WcfIssuedTool issuedTool, int toolDeviceLocationId, LogInfo logInfo)
        {
            WcfTool wcfTool = new WcfToolGetter(logInfo.DbConnection, null).GetByPrimaryKey(issuedTool.ToolId);
            if (wcfTool != null)
            {
                wcfTool.Deactivated = true;
                WcfToolUpdate update = new WcfToolUpdate { ToolID = wcfTool.ID, Tool = wcfTool };
                new ToolUpdater(update, mUdfCache, false, false)
                    .ManageUpdate(logInfo);
            }

            var pendingUp = new WcfPendingUpdate
                            {
                                LocationId = toolDeviceLocationId,
                                ToolId = issuedTool.ToolId,
                                TimeUpdated = DateTime.UtcNow,
                                UpdateType = PendingUpdateTypes.Tools
                            };
            new PendingUpdateDb(logInfo.DbConnection)
                .UpdateForDevice(pendingUp);

            ResultingPendingUpdates.Add(pendingUp);
        }

        /// <summary>
        /// A null result leaves ToolStatuses null, which means the statuses are not updated.
        /// </summary>
        private void AddUpdatedToolStatuses(DbConnection dbConnection, List<UpdateCache> updatesToExecute)
        {
            updatesToExecute.ForEach(uc =>
                                     {
                                         uc.ToolUpdate.ToolStatuses =
                                             GetUpdatedToolStatuses(dbConnection, uc)?.ToArray();
                                     });
        }

        /// <summary>
        /// Merges status changes into the stored status set. Kits with StatusOnTemplateMismatch get
        /// their kit statuses recomputed, and any other tool has its stored kit statuses cleared.
        /// Changed status ids are removed, then non-clearing changes are added. For example, stored
        /// {A, K} with changes {K clear, B set} gives {A, B}. Null means nothing changed.
        /// </summary>
        private List<WcfToolStatus> GetUpdatedToolStatuses(DbConnection dbConnection,
                                                           UpdateCache updateCache)
        {
            List<WcfToolStatusUpdate> toolStatusChangeList =
                updateCache.ChangeUpdate.ToolStatusChanges.ToList();

            if (updateCache.GetIssueBehavior(dbConnection, mUdfCache) == IssueBehavior.Kit)
            {
                // Falls back to looking up the master by tool id when the change carries no
                // master.
                int? masterToolId =
                    updateCache.ChangeUpdate?.ToolChange?.MasterToolID
                    ?? (new WcfMasterToolGetter(dbConnection, mUdfCache)
                        .GetByToolId(updateCache.Id))?.Id;

                // The master tool's flag decides whether kit statuses are recomputed for this kit
                // or just cleared.
                if ((new WcfMasterToolGetter(dbConnection, mUdfCache)
                     .GetByPrimaryKey((int)masterToolId)).StatusOnTemplateMismatch)
                {
                    toolStatusChangeList.AddRange(GetUpdatedKitToolStatuses(dbConnection, updateCache));
                }
                else
                {
                    // nothing to add...UpdatedKitToolStatuses
                    IEnumerable<ToolStatuses> prevStats = (updateCache.PreviousTool?.ToolStatuses ??
                                                           new WcfToolStatus[0])
                                                          .Select(ts => (ToolStatuses)ts.StatusID)
                                                          .Where(ts => ts.IsKitStatus());
                    toolStatusChangeList.AddRange(
                        prevStats.Select(ts =>
                                             new WcfToolStatusUpdate(new WcfToolStatus(updateCache.Id,
                                                                         (int)ts,
                                                                         DateTime.UtcNow, null, null),
                                                                     null, 0, clearing: true)));
                }
            }
            else
            {
                // nothing to add...UpdatedKitToolStatuses
                IEnumerable<ToolStatuses> prevStats = (updateCache.PreviousTool?.ToolStatuses ??
                                                       new WcfToolStatus[0])
                                                      .Select(ts => (ToolStatuses)ts.StatusID)
                                                      .Where(ts => ts.IsKitStatus());
                toolStatusChangeList.AddRange(
                    prevStats.Select(ts =>
                                         new WcfToolStatusUpdate(new WcfToolStatus(updateCache.Id, (int)ts,
                                                                     DateTime.UtcNow, null, null), null, 0,
                                                                 clearing: true)));
            }

            // Returning null keeps the stored statuses as they are and adds no status pending
            // update.
            if (toolStatusChangeList.Count() == 0)
                return null;

            List<WcfToolStatus> toolStatuses = updateCache.PreviousTool?.ToolStatuses?.ToList()
                                               ?? new List<WcfToolStatus>();
            toolStatuses.RemoveAll(s => toolStatusChangeList.Any(c => c.ToolStatus.StatusID == s.StatusID));
            toolStatuses.AddRange(toolStatusChangeList.Where(c => !c.Clearing).Select(c => c.ToolStatus));

            return toolStatuses;
        }

        /// <summary>
        /// Returns the full set of assigned employee ids, or null when neither list is given. An
        /// empty removes array means remove everyone, and it is rewritten to the actual ids so the
        /// logger sees them. For example, existing {3, 5, 7}, removes [5] and adds [7, 9] give {3,
        /// 7, 9} after Distinct.
        /// </summary>
        private List<int> GetUpdatedAssignedToolInfo(WcfToolChangeUpdate update, DbConnection dbConnection)
        {
            if (update.AssignedEmployeeAdds == null && update.AssignedEmployeeRemoves == null)
                return null;

            List<int> existingAssignIds =
                new AssignedToolsGetter(dbConnection).FilterByToolId(update.Id).Select(at => at.Id2).ToList();

            if (update.AssignedEmployeeRemoves?.Length == 0)
            {
                update.AssignedEmployeeRemoves = existingAssignIds.ToArray();
                existingAssignIds.Clear();
            }
            else if (update.AssignedEmployeeRemoves != null)
            {
                foreach (int id in update.AssignedEmployeeRemoves)
                {
                    existingAssignIds.Remove(id);
                }
            }

            if (update.AssignedEmployeeAdds != null)
                existingAssignIds.AddRange(update.AssignedEmployeeAdds);

            return existingAssignIds.Distinct().ToList();
        }

        /// <summary>
        /// Works out three kit conditions for one kit: its children do not match the master
        /// template, a consumable child is below its template minimum, or any child is issued. It
        /// returns set updates for new conditions and clear updates for stored kit statuses that no
        /// longer hold.
        /// </summary>
        private List<WcfToolStatusUpdate> GetUpdatedKitToolStatuses(DbConnection dbConnection,
                                                                    UpdateCache updateCache)
        {
            var kitNeedsReplacement = false;
            var kitBelowMinimum = false;
            var hasOpenIssue = false;

            // Changed links win over stored ones, matching what the kit will hold after execution.
            WcfToolsParentChild[] kitTools =
                updateCache.ChangeUpdate?.KitTools ?? updateCache.PreviousTool?.KitTools ??
                new WcfToolsParentChild[0];

            int parentMasterToolId = (updateCache.ChangeUpdate.ToolChange?.MasterToolID
                                      ?? updateCache.PreviousTool.Tool.MasterToolID);

            // Loaded fresh on each call, because the matching below decrements and removes
            // template rows.
            List<WcfMasterToolParentChild> parMasterToolParChilds =
                new WcfMasterToolParentChildGetter(dbConnection, null)
                    .FilterByParentId(parentMasterToolId);

            foreach (WcfToolsParentChild child in kitTools)
            {
                // Looked up by the link's Id. The code assumes the child is in the cache, which
                // kit handling arranges by adding every linked child.
                UpdateCache childCache = mUpdateCache.GetById(child.Id);
                int childMasterTooldId = childCache.ChangeUpdate.ToolChange?.MasterToolID
                                         ?? childCache.PreviousTool.Tool.MasterToolID;

                WcfMasterToolParentChild parTemplate = parMasterToolParChilds
                    .FirstOrDefault(ktt => !ktt.IsUnique(parentMasterToolId,
                                                         childMasterTooldId,
                                                         child.LocationGenericsId));
                // Once a mismatch is found, template matching stops, but the other two checks
                // continue.
                if (!kitNeedsReplacement)
                {
                    if (parTemplate != null)
                    {
                        // A durable child fills one unit of a template's MinQuantity, and the row
                        // is removed when it reaches 0. For example, MinQuantity 2 with two
                        // durable children goes 2, 1, 0 and is removed. A consumable child fills
                        // its template row in one go.
                        if (childCache.GetIssueBehavior(dbConnection, mUdfCache)
                                      .IsDurable())
                        {
                            WcfMasterToolParentChild kt = parTemplate;
                            kt.MinQuantity -= 1;

                            if (parTemplate.MinQuantity == 0)
                            {
                                parMasterToolParChilds.Remove(parTemplate);
                            }
                        }
                        else
                        {
                            parMasterToolParChilds.Remove(parTemplate);
                        }
                    }
                    else
                    {
                        // A child with no matching template row makes the kit not match its
                        // template.
                        kitNeedsReplacement = true;
                    }
                }

                // Compares a consumable child's quantity with its template minimum. For example,
                // quantity 3 against MinQuantity 5 is below minimum. The removed row object is
                // still held in parTemplate, so its MinQuantity is still available.
                if (!kitBelowMinimum && parTemplate != null &&
                    !childCache.GetIssueBehavior(dbConnection, mUdfCache).IsDurable())
                {
                    decimal qty = childCache.ChangeUpdate.ToolChange?.Quantity ?? childCache.PreviousTool.Tool
                                             .Quantity;
                    kitBelowMinimum = qty < parTemplate.MinQuantity;
                }

                // A child's new issued record wins. The stored one is only used when the child's
                // update does not touch its issue at all.
                if (childCache.ToolUpdate?.IssuedTool != null)
                {
                    hasOpenIssue |=
                        childCache.ToolUpdate.IssuedTool.Quantity > 0;
                }
                else if (!(childCache.ToolUpdate?.UpdateIssuedTool ?? false))
                {
                    hasOpenIssue |= childCache.PreviousTool?.IssuedTool?.Quantity > 0;
                }

                // if all conditions are met, don't spend any more time computing...
                if (hasOpenIssue && kitBelowMinimum && kitNeedsReplacement)
                    break;
            }

            // condition order refelcts precedence and is used to determine the log message for the event
            var statusesToSet = new List<ToolStatuses>();
            // Template rows left over mean required children are missing, which also counts as a
            // mismatch.
            if (kitNeedsReplacement || parMasterToolParChilds.Count > 0)
                statusesToSet.Add(ToolStatuses.ParentTemplateMismatch);

            if (kitBelowMinimum)
                statusesToSet.Add(ToolStatuses.ToolBelowMinKitQtyAvailable);

            if (hasOpenIssue)
                statusesToSet.Add(ToolStatuses.ToolOrChildIssued);

            IEnumerable<ToolStatuses> prevStatuses =
                (updateCache.PreviousTool?.ToolStatuses ?? new WcfToolStatus[0])
                .Select(ts => (ToolStatuses)ts.StatusID)
                .Where(ts => ts.IsKitStatus());


            // Only differences are emitted. Conditions already stored are not set again, and
            // stored kit statuses that no longer hold are cleared.
            List<WcfToolStatusUpdate> wcfToolStatusUpdates =
                statusesToSet.Except(prevStatuses)
                             .Select(ts =>
                                         new WcfToolStatusUpdate(
                                             new WcfToolStatus(updateCache.Id,
                                                               (int)ts, DateTime.UtcNow, null,
                                                               null),
                                             null, 0, clearing: false))
                             .Concat(prevStatuses.Except(statusesToSet)
                                                 .Select(ts =>
                                                             new WcfToolStatusUpdate(
                                                                 new WcfToolStatus(updateCache.Id,
                                                                                   (int)ts,
                                                                                   DateTime.UtcNow,
                                                                                   null,
                                                                                   null), null, 0,
                                                                 clearing: true)))
                             .ToList();
            return wcfToolStatusUpdates;
        }

        /// <summary>
        /// Runs all built updates through one ToolUpdater. Validation errors stop the batch before
        /// that updater changes anything. Kit top parent ids are refreshed only when links changed.
        /// </summary>
        private void ExecuteToolUpdates(LogInfo logInfo, List<UpdateCache> updatesToExecute)
        {
            var wcfToolUpdates = updatesToExecute
                                 .Select(uc => uc.ToolUpdate)
                                 .ToList();

            ToolUpdater toolUpdater = new ToolUpdater(wcfToolUpdates, mUdfCache, false);
            List<ValidationError> valErrors = toolUpdater.Validate(logInfo);
            if (valErrors.Count > 0)
                throw new ToolControlValidationException(ConditionLocations.DbToolChangeManager, valErrors);

            toolUpdater.ManageUpdate(logInfo);
            if (toolUpdater.ToolsParentChildModified)
                new ToolsParentChildDb(logInfo.DbConnection).RefreshAllTopParentIds();
        }

        /// <summary>
        /// Runs only for entries with a CompartmentNumberUpdate. An existing compartment with that
        /// number is reused. If none exists and the number is not a flex hub number, a new
        /// CategoryFlexHub compartment with id -1 is made at the device location. The tool id set
        /// on it is final, because this runs after execution.
        /// </summary>
        private void HandleCompartmentUpdate(LogInfo logInfo)
        {
            List<WcfToolChangeUpdate> updates = mUpdateCache.Where(u => u.ChangeUpdate?.CompartmentNumberUpdate != null)
                                                            .Select(u => u.ChangeUpdate)
                                                            .ToList();
            if (updates.Count == 0)
                return;

            List<WcfCompartment> compartments = new WcfCompartmentGetter(logInfo.DbConnection, null).GetAll();

            CompartmentUpdater compartmentUpdater =
                new CompartmentUpdater(
                    updates.Select(u =>
                    {
                        WcfCompartment compartment = compartments.FirstOrDefault(
                            c => c.CompartmentNumber == u.CompartmentNumberUpdate);

                        if (compartment == null &&
                            !WcfCompartment.IsCompartmentNumberFlexHub(
                                u.CompartmentNumberUpdate.Value))
                        {
                            compartment = new WcfCompartment(-1,
                                                             mEventLogInfo.DeviceLocationId,
                                                             CompartmentTypes.CategoryFlexHub,
                                                             u.CompartmentNumberUpdate.Value);
                        }

                        compartment.ToolID = u.Id;
                        return new WcfCompartmentUpdate(compartment);
                    })
                        .ToList(), mEventLogInfo);
            compartmentUpdater.ManageUpdate(logInfo);
            // Compartment events join the batch's events, so LogChanges returns them as well.
            mEventLogs.AddRange(compartmentUpdater.LogChanges(logInfo));
        }

        /// <summary>
        /// Everything written as pending updates during ManageUpdate: phantom tools, master/default
        /// records, kit parents and per-tool rows.
        /// </summary>
        public List<WcfPendingUpdate> ResultingPendingUpdates { get; private set; }

        /// <summary>
        /// Both lists are extended in place. New local tools are inserted as new rows together with
        /// the master/default pending updates. Existing tools are updated for the device together
        /// with the kit parent updates.
        /// </summary>
        private void HandlePendingUpdates(DbConnection dbConnection,
                                          List<UpdateCache> executedUpdates,
                                          List<WcfPendingUpdate> pendingUpdatesToAdd,
                                          List<WcfPendingUpdate> pendingUpdatesToUpdate)
        {
            pendingUpdatesToAdd.AddRange(executedUpdates
                                             .Where(ute => ute.NewLocalTool)
                                             .SelectMany(ute => CreateToolPendingUpdates(ute.ToolUpdate,
                                                             ute.PreviousTool)));

            PendingUpdateDb pendingDb = new PendingUpdateDb(dbConnection);
            if (pendingUpdatesToAdd.Count > 0)
            {
                pendingDb.Add(pendingUpdatesToAdd, "PendingUpdates");
            }

            ResultingPendingUpdates.AddRange(pendingUpdatesToAdd);

            // from the executed changes, add updates where the tool isn't new...
            pendingUpdatesToUpdate.AddRange(executedUpdates
                                                .Where(ute => !ute.NewLocalTool)
                                                .SelectMany(ute => CreateToolPendingUpdates(ute.ToolUpdate,
                                                                ute.PreviousTool)));

            if (pendingUpdatesToUpdate.Count > 0)
            {
                pendingDb.UpdateForDevice(pendingUpdatesToUpdate, DateTime.UtcNow);
            }

            ResultingPendingUpdates.AddRange(pendingUpdatesToUpdate);
        }

        /// <summary>
        /// Makes one pending update per kind of data present in the update, all with the same tool
        /// id, location and time. For example, a Tool-less update with QuantityUpdate and
        /// UpdateIssuedTool set gives two rows, IssuedTools and ToolQuantity.
        /// </summary>
        private List<WcfPendingUpdate> CreateToolPendingUpdates(WcfToolUpdate toolUpdate,
                                                                WcfToolUpdate previousTool)
        {
            var pendingUpdates = new List<WcfPendingUpdate>();

            // Prefers the tool row's id, which for new tools is the assigned local id.
            int toolId = toolUpdate.Tool?.ID ?? toolUpdate.ToolID;
            DateTime timeUpdate = DateTime.UtcNow;
            // The stored device location wins, so a tool moved to another device is still
            // announced to the device that held it. New tools use their own location.
            int locationId = previousTool?.Tool.DeviceLocationID ?? toolUpdate.Tool.DeviceLocationID;

            if (toolUpdate.Tool != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.Tools, toolId, locationId,
                                                        timeUpdate));

            if (toolUpdate.UpdateIssuedTool)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.IssuedTools, toolId, locationId,
                                                        timeUpdate));

            if (toolUpdate.ToolMaintenances != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.ToolMaintenanceIssues, toolId,
                                                        locationId,
                                                        timeUpdate));

            if (toolUpdate.ToolStatuses != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.ToolsStatus, toolId, locationId,
                                                        timeUpdate));

            if (toolUpdate.QuantityUpdate != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.ToolQuantity, toolId, locationId,
                                                        timeUpdate));


            if (toolUpdate.PocketIdUpdate != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.ToolPocketId, toolId, locationId,
                                                        timeUpdate));

            if (toolUpdate.KitTools != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.ToolsParentChild, toolId,
                                                        locationId,
                                                        timeUpdate));

            if (toolUpdate.AssignedEmployeeIds != null)
                pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.AssignedTools, toolId, locationId,
                                                        timeUpdate));

            return pendingUpdates;
        }

        #endregion
    }
}
