/*
 * Pushes updates to one device location over a channel manager, from two sources: callbacks handed
 * to AddCallback, and that location's rows in the pending-update table. AddCallback queues the
 * work and starts at most one thread-pool worker per instance, guarded by mCallbackBusy. The
 * worker empties the in-memory queue first, then reads the top pending row, turns it into a
 * callback with GetCallbackForPendingUpdate, sends it and deletes the rows it covered. A static
 * preference picks the worker once per process: legacy, split unbatched, or split batched.
 * Communication failures stop the worker and arm a retry timer that restarts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database;
using Database.Getters;
using Database.Update;
using Database.UpdateManagers;
using ToolControlService.CallbackUpdates;
using Common.Timers;
using Common;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Each instance serves one device location, and its queue, flags and send lock belong to that
    /// instance. The DB semaphore, the worker choice and the read batch size are static, so every
    /// instance in the process shares them.
    /// </summary>
    public class DeviceCallbackRetriever : ICallbackRetriever
    {
        /// <summary>
        /// Stays null until CallbackChannel is assigned. Any send that is not in test mode goes
        /// through it, so it must be set before the first callback is processed.
        /// </summary>
        private ChannelManager mChannelManager = null;
        /// <summary>
        /// Write-only: the owner of this retriever injects the channel after construction, and
        /// nothing in this class reads it back except SendCallback.
        /// </summary>
        public ChannelManager CallbackChannel { set { mChannelManager = value; } }

        /// <summary>
        /// Guards mCallbackQueue and the two state flags together. Start, stop and retry decisions
        /// always read and write them under this lock, so AddCallback never starts a second worker
        /// while one is finishing.
        /// </summary>
        private readonly object mUpdateLock = new object();
        /// <summary>
        /// In-memory callbacks wait here ahead of database rows. The worker always pulls from this
        /// queue before it reads the pending-update table.
        /// </summary>
        private readonly Queue<ICallbackUpdate> mCallbackQueue = new Queue<ICallbackUpdate>();

        /// <summary>
        /// Every connection this class opens is built from this one builder: the single connection
        /// of the legacy worker and the short read and delete connections of the split workers.
        /// </summary>
        private readonly DbConnectionStringBuilder mDbConnectionString;
        /// <summary>
        /// Fixed at construction from the location type. When false, GetCallbackForPendingUpdate
        /// drops every update type not marked SendToDeviceWithoutLocalDb.
        /// </summary>
        private readonly bool mDeviceHasLocalDb;
        private readonly int mDeviceLocationId;
        
        /// <summary>
        /// True from the moment a worker is queued (or ExecuteCallback takes over) until that work
        /// ends. AddCallback refuses to start another worker while it is set.
        /// </summary>
        private volatile bool mCallbackBusy = false;
        /// <summary>
        /// Set while the retry timer is pending. AddCallback still queues callbacks but starts no
        /// worker until OnRetryTimeoutExpired clears the flag.
        /// </summary>
        private volatile bool mRetryTimeoutActive = false;

        /// <summary>
        /// 300000 ms is 5 minutes, the delay between giving up after a failure and the automatic
        /// restart.
        /// </summary>
        private const int RETRY_CONNECT_INTERVAL_MILLISECONDS = 300000;
        /// <summary>
        /// Upper limits on how many same-type pending rows go into one callback. The MasterTool
        /// batch takes up to 100 rows, so up to 100 rows are deleted after one successful send.
        /// </summary>
        private const int MASTER_TOOL_PENDING_UPDATE_BATCH_SIZE = 100;
        private const int MASTER_TOOL_DATA_PENDING_UPDATE_BATCH_SIZE = 50;

        /// <summary>
        /// The DefaultTool batch limit, used exactly like the master tool limits above.
        /// </summary>
        private const int DEFAULT_TOOL_PENDING_UPDATE_BATCH_SIZE = 100;

        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Read only by the legacy worker. When true, one connection is kept open across many
        /// updates; when false, a fresh connection is opened for each update.
        /// </summary>
        private readonly bool mDisableCallbackThrottle;
        /// <summary>
        /// Test mode: SendCallback only sleeps and never touches the channel, so the queue and
        /// table logic can run without a device.
        /// </summary>
        private readonly bool mBypassChannelCallbacks;
        private readonly ServicePreferences mServicePreferences;

        /// <summary>
        /// Taken only when the process method is 4. In that mode ExecuteCallback skips the busy
        /// check, so this lock keeps its direct sends and the worker's sends from reaching the
        /// channel at the same time.
        /// </summary>
        private readonly object mSendCallbackLock = new object();

        /// <summary>
        /// Only stores settings and runs the process-wide initialization. No worker starts until
        /// AddCallback or ExecuteCallback is called.
        /// </summary>
        public DeviceCallbackRetriever(DbConnectionStringBuilder dbConnectionString, WcfLocation deviceLocation, IUserDefinedFieldCacheProvider udfCache, bool isTestMode, ServicePreferences servicePreferences)
        {
            mDbConnectionString = dbConnectionString;
            mDeviceLocationId = deviceLocation.Id;
            mDeviceHasLocalDb = deviceLocation.LocationType.HasInternalDb();
            mUdfCache = udfCache;
            mDisableCallbackThrottle = servicePreferences.DeviceCallbackDisableThrottle;
            mBypassChannelCallbacks = isTestMode;
            mServicePreferences = servicePreferences;
            // The first instance to get here sets the static settings from its own preferences;
            // instances created later reuse those values unchanged.
            GlobalInitializer();
        }
        /// <summary>
        /// Static state shared by all instances. The first GlobalInitializer call fills it; after
        /// that the fields are only read.
        /// </summary>
        private static bool mGlobalInitializeComplete = false;
        private static readonly object mGlobalInitializeLock = new object();

        /// <summary>
        /// Counts concurrent database sessions for the split workers across every instance. It is
        /// created only when the legacy method is not selected.
        /// </summary>
        private static Semaphore mDbSemaphore;
        /// <summary>
        /// The validated worker choice, in the range 1 to 4. 1 picks legacy and 2 picks split
        /// unbatched; 3 and 4 both pick split batched, and 4 also changes how ExecuteCallback and
        /// SendCallback behave.
        /// </summary>
        private static int mProcessCallbackQueueMethod;
        /// <summary>
        /// How many pending rows the batched worker prefetches per read; validated to the range 1
        /// to 200 with a default of 100.
        /// </summary>
        private static int mPendingUpdateReadBatchSize;

        /// <summary>
        /// Double-checked initialization: the flag test before the lock skips locking once setup is
        /// done, and the test inside the lock stops two racing constructors from both building a
        /// semaphore.
        /// </summary>
        private void GlobalInitializer()
        {
            if (mGlobalInitializeComplete)
                return;
            lock (mGlobalInitializeLock)
            {
                if (mGlobalInitializeComplete)
                    return;
                // tx falls back to the default when a preference is out of range. For example, a
                // stored 0 or 7 is outside 1 to 4, so it logs and yields 4, and the batched worker
                // is used.
                mProcessCallbackQueueMethod = tx(mServicePreferences.DeviceCallbackProcessCallbackQueueMethod, "DeviceCallbackProcessCallbackQueueMethod", 4, 1, 4);
                // The legacy worker never calls DbAccessWithSemaphore and reads one row at a time,
                // so it needs neither the semaphore nor the batch size.
                if (mProcessCallbackQueueMethod != 1)
                {
                    // The semaphore starts full: with the default of 1, only one split-worker
                    // database session runs at a time in the whole process.
                    var maxDbConnections = tx(mServicePreferences.DeviceCallbackMaxDbConnections, "DeviceCallbackMaxDbConnections", 1, 1, 90);
                    mDbSemaphore = new Semaphore(maxDbConnections, maxDbConnections);
                    mPendingUpdateReadBatchSize = tx(mServicePreferences.DeviceCallbackPendingUpdateReadBatchSize, "DeviceCallbackPendingUpdateReadBatchSize", 100, 1, 200);
                }
                // Set last and inside the lock, so a thread that sees true on the unlocked check
                // finds all the static fields already assigned.
                mGlobalInitializeComplete = true;
            }
        }

        /*
        * If we get a callback exception, we will give up and try again every 5 minutes
        */
        private void OnRetryTimeoutExpired(AbstractTimer retryTimer)
        {
            // Runs on the timer's callback. It disposes the one-shot timer, lowers the retry flag
            // under the update lock, then passes null to AddCallback to restart the worker without
            // adding any work.
            try
            {
                retryTimer.Dispose();
                retryTimer = null;
                lock (mUpdateLock)
                {
                    mRetryTimeoutActive = false;
                }
                // A null argument only starts a worker if none is busy. The worker then picks up
                // whatever was queued during the wait and any pending rows in the database.
                AddCallback(null);
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, because nothing above a timer callback
                // would handle it.
                Log.Write(e);
            }
        }

        /// <summary>
        /// Callers may pass null just to wake the worker. The queue is updated and the busy flag
        /// set under one lock, so two concurrent calls start at most one worker.
        /// </summary>
        public void AddCallback(ICallbackUpdate callback)
        {
            lock (mUpdateLock)
            {
                if (callback != null)
                    mCallbackQueue.Enqueue(callback);
                // A running worker drains the queue itself, so enqueuing is enough. While the
                // retry timer is pending, work waits for it instead.
                if (mCallbackBusy)
                    return;
                if (mRetryTimeoutActive)
                    return;
                mCallbackBusy = true;
                // The worker runs on the thread pool and must clear mCallbackBusy on every exit
                // path (no more work, or give up). Otherwise AddCallback never starts another
                // worker.
                ThreadPool.QueueUserWorkItem(ProcessCallbackQueue);
            }
        }

        /// <summary>
        /// Sends one callback synchronously on the caller's thread and throws any send failure to
        /// the caller. Unlike AddCallback, nothing is queued or retried.
        /// </summary>
        public void ExecuteCallback(ICallbackUpdate callback)
        {
            // In mode 4, direct sends run beside the worker; SendCallback serializes them through
            // mSendCallbackLock.
            if (mProcessCallbackQueueMethod == 4)
            {
                SendCallback(callback);
                return;
            }
            lock (mUpdateLock)
            {
                // Otherwise a running worker makes this call fail at once with the SKULocked
                // condition, rather than waiting.
                if (mCallbackBusy) { throw new ToolControlException(new ConditionInfo(ConditionCodes.SKULocked, ConditionLocations.DeviceCallbackRetriever_ExecuteCallback_MutexBusy, null)); }
                // Claiming the busy flag here stops AddCallback from starting a worker while this
                // send is in flight.
                mCallbackBusy = true;
            }
            try
            {
                SendCallback(callback);
            }
            finally
            {
                // The flag is released even if the send throws. The AddCallback(null) that follows
                // then starts a worker for anything queued or written to the table in the
                // meantime.
                lock (mUpdateLock)
                {
                    mCallbackBusy = false;
                }
                AddCallback(null);
            }
        }
        /// <summary>
        /// Returns null for an empty queue, which tells the workers to move on to the database. The
        /// lock keeps Dequeue from racing AddCallback's Enqueue.
        /// </summary>
        private ICallbackUpdate PullCallbackFromQueue()
        {
            lock (mUpdateLock)
            {
                return (mCallbackQueue.Count == 0) ? null : mCallbackQueue.Dequeue();
            }
        }
        /// <summary>
        /// Every worker run uses the method fixed at global initialization, so one process never
        /// mixes strategies. Values 3 and 4 both reach the default branch.
        /// </summary>
        private void ProcessCallbackQueue(object threadContext)
        {
            switch (mProcessCallbackQueueMethod)
            {
                case 1: ProcessCallbackQueueLegacy(threadContext); break;
                case 2: ProcessCallbackQueueSplitDbConnectUnbatched(threadContext); break;
                default: ProcessCallbackQueueSplitDbConnectBatched(threadContext); break;
            }
        }
        /// <summary>
        /// Legacy worker: one open connection serves reads and deletes, and the pending-row read
        /// happens while holding mUpdateLock.
        /// </summary>
        private void ProcessCallbackQueueLegacy(object threadContext)
        {
            // Shared exit for failures: under the lock it frees the busy flag, raises the retry
            // flag and starts a one-shot timer. Until the timer fires, AddCallback only queues.
            Action GiveUpAndTryAgainLater = () =>
            {
                lock (mUpdateLock)
                {
                    mCallbackBusy = false;
                    mRetryTimeoutActive = true;
                    new OneShotTimer(OnRetryTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS).Start();
                }
            };
            try
            {
                var keepSending = true;
                do
                {
                    // The outer loop repeats only when throttling is on (mDisableCallbackThrottle
                    // false). In that case each update gets a new connection, because the inner
                    // loop runs just once per connection.
                    using (var conn = Database.DalFactory.GetDbConnection(mDbConnectionString))
                    {
                        conn.Open();
                        var dbPendingUpdates = new PendingUpdateDb(conn);
                        do
                        {
                            var callback = PullCallbackFromQueue();
                            if (callback != null)
                            {
                                try
                                {
                                    // Callbacks from the queue have no table row, so nothing is
                                    // deleted after they are sent.
                                    SendCallback(callback);
                                }
                                catch (ToolControlException tce)
                                {
                                    // Only these three channel conditions stop the worker. Any
                                    // other ToolControlException from a queued callback is
                                    // swallowed, that callback is dropped, and the loop goes on.
                                    if (tce.Condition.Condition == ConditionCodes.ChannelClosed ||
                                        tce.Condition.Condition == ConditionCodes.CommunicationTimeout ||
                                        tce.Condition.Condition == ConditionCodes.CommunicationError)
                                    {
                                        keepSending = false;
                                        GiveUpAndTryAgainLater();
                                    }
                                }
                            }
                            else
                            {
                                WcfPendingUpdate priorityUpdate = null;
                                // The read and the decision to clear mCallbackBusy when no row is
                                // found share one lock with AddCallback. A later AddCallback
                                // therefore sees the cleared flag and starts a fresh worker.
                                lock (mUpdateLock)
                                {
                                    try
                                    {
                                        SqlErrorCatcher.SqlToToolControlWrapper(() => { priorityUpdate = dbPendingUpdates.GetTopPriorityByLocationId(mDeviceLocationId); },
                                            ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_GetNextPendingUpdate);
                                        // An empty table for this location is the normal end of
                                        // work: busy is cleared here, and the else branch below
                                        // ends both loops.
                                        if (priorityUpdate == null)
                                            mCallbackBusy = false;
                                    }
                                    catch (Exception)
                                    {
                                        // A database failure on the read also arms the retry
                                        // timer. priorityUpdate stays null, so the else branch
                                        // stops the loops.
                                        keepSending = false;
                                        GiveUpAndTryAgainLater();
                                    }
                                }
                                if (priorityUpdate != null)
                                {
                                    try
                                    {
                                        // A null callback with a non-null row means the update has
                                        // nothing to send, for example a missing employee.
                                        // keepSending stays true, so the row is still deleted
                                        // below.
                                        callback = GetCallbackForPendingUpdate(priorityUpdate, conn);
                                        if (callback != null)
                                        {
                                            try
                                            {
                                                SendCallback(callback);
                                            }
                                            catch (ToolControlException tce)
                                            {
                                                keepSending = false;
                                                // As in the split path, `continue` exits with
                                                // keepSending false, so the row is not deleted;
                                                // the retry timer is armed first.
                                                if (tce.Condition.Condition == ConditionCodes.ChannelClosed ||
                                                    tce.Condition.Condition == ConditionCodes.CommunicationTimeout ||
                                                    tce.Condition.Condition == ConditionCodes.CommunicationError)
                                                {
                                                    GiveUpAndTryAgainLater();
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure while building the callback keeps the row in
                                        // the table. The !keepSending check below arms the retry
                                        // timer, so the row is tried again after the wait.
                                        Log.Write(e);
                                        keepSending = false;
                                    }
                                    // The row is deleted only after a successful send, or when
                                    // there was nothing to send. A failed delete just stops the
                                    // worker, and the still-present row is sent again on the next
                                    // run.
                                    if (keepSending)
                                    {
                                        try
                                        {
                                            // A batched callback covers several rows, which were
                                            // gathered by GetByTypeForLocationWithLimit in the
                                            // two-argument overload. All of them are deleted, not
                                            // just the top row that started the batch.
                                            if (callback is IBatchedCallbackUpdate batchCallback)
                                            {
                                                // delete all batched updates
                                                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                                    {
                                                        if (batchCallback.BatchedPendingUpdates != null)
                                                        {
                                                            foreach (var b in batchCallback.BatchedPendingUpdates)
                                                                dbPendingUpdates.Delete(b);
                                                        }
                                                        else
                                                        {
                                                            // A batched callback without its row list deletes
                                                            // nothing, so those rows remain and are picked up
                                                            // again later.
                                                            Log.Write(Log.Type.IMPORTANT, "Did not expect null BatchedPendingUpdate from " + priorityUpdate.LogInfo());
                                                        }
                                                    },
                                                    ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_BatchedDeletePendingUpdate);
                                            }
                                            else
                                            {
                                                // just one update
                                                SqlErrorCatcher.SqlToToolControlWrapper(() => dbPendingUpdates.Delete(priorityUpdate),
                                                    ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_DeletePendingUpdate);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Swallowing the failure and clearing keepSending
                                            // sends control to the !keepSending check, which
                                            // starts the retry wait.
                                            keepSending = false;
                                        }
                                    }
                                    if (!keepSending)
                                        GiveUpAndTryAgainLater();
                                }
                                else
                                    keepSending = false;
                            }
                        }
                        while ((keepSending) && (mDisableCallbackThrottle));
                    }
                }
                while ((keepSending) && (!mDisableCallbackThrottle));
            }
            catch (Exception e)
            {
                Log.Write(e);
                // Anything that escapes the loops, such as a failure to open the connection, ends
                // in the same retry path so that the busy flag is never left set.
                GiveUpAndTryAgainLater();
            }
        }
        /// <summary>
        /// Split worker shared by methods 2 to 4. The strategy delegate reads the next row and
        /// builds its callback on a short-lived connection. The optional delegate is told whether
        /// the deletes succeeded, which lets the batched strategy discard its prefetched rows.
        /// </summary>
        private void ProcessCallbackQueueSplitDbConnect(object threadContext,
            Func<DbConnection, (WcfPendingUpdate pendingUpdate, ICallbackUpdate callback, bool keepSending)> getPendingUpdateAndCallback,
            Action<bool> pendingUpdateDeleteResultCallback = null
            )
        {
            // Same give-up routine as in the legacy worker: release busy, raise the retry flag,
            // start the timer.
            Action GiveUpAndTryAgainLater = () =>
            {
                lock (mUpdateLock)
                {
                    mCallbackBusy = false;
                    mRetryTimeoutActive = true;
                    new OneShotTimer(OnRetryTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS).Start();
                }
            };
            try
            {
                var keepSending = true;
                do
                {
                    // Queued callbacks still go first, and no database session is opened for them.
                    var callback = PullCallbackFromQueue();
                    if (callback != null)
                    {
                        try
                        {
                            SendCallback(callback);
                        }
                        catch (ToolControlException tce)
                        {
                            // As in the legacy worker, other ToolControlExceptions from a queued
                            // callback are swallowed, and the loop moves on.
                            if (tce.Condition.Condition == ConditionCodes.ChannelClosed
                                || tce.Condition.Condition == ConditionCodes.CommunicationTimeout
                                || tce.Condition.Condition == ConditionCodes.CommunicationError)
                            {
                                keepSending = false;
                                GiveUpAndTryAgainLater();
                            }
                        }
                    }
                    else
                    {
                        WcfPendingUpdate priorityUpdate = null;
                        callback = null;
                        try
                        {
                            // Lock order is semaphore first, then mUpdateLock. The connection is
                            // opened inside both and disposed before either is released, so each
                            // read holds one semaphore slot for its full length.
                            DbAccessWithSemaphore(ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_GetNextPendingUpdate, () =>
                            {
                                lock (mUpdateLock)
                                {
                                    using (var conn = Database.DalFactory.GetDbConnection(mDbConnectionString))
                                    {
                                        conn.Open();
                                        (priorityUpdate, callback, keepSending) = getPendingUpdateAndCallback(conn);
                                        // Cleared under the same lock AddCallback uses, so the
                                        // shutdown decision and a new AddCallback cannot
                                        // interleave.
                                        if (priorityUpdate == null)
                                            mCallbackBusy = false;
                                    }
                                }
                            });
                        }
                        catch (Exception)
                        {
                            // Covers a semaphore timeout as well as database errors.
                            // priorityUpdate is normally still null here, so the else branch ends
                            // the loop.
                            keepSending = false;
                            GiveUpAndTryAgainLater();
                        }
                        if (priorityUpdate != null)
                        {
                            try
                            {
                                // A null callback for an existing row means nothing to send. The
                                // row falls through to the delete so that it does not block the
                                // table.
                                if (callback != null)
                                {
                                    try
                                    {
                                        SendCallback(callback);
                                    }
                                    catch (ToolControlException tce)
                                    {
                                        keepSending = false;
                                        if (tce.Condition.Condition == ConditionCodes.ChannelClosed
                                            || tce.Condition.Condition == ConditionCodes.CommunicationTimeout
                                            || tce.Condition.Condition == ConditionCodes.CommunicationError)
                                        {
                                            // A `continue` in a do-while jumps to the condition.
                                            // keepSending is false at that point, so the loop
                                            // exits without deleting the row, after the retry
                                            // timer is armed here.
                                            GiveUpAndTryAgainLater();
                                            continue;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A non-ToolControlException from the send is logged. keepSending
                                // false then skips the delete and starts the retry wait below.
                                Log.Write(e);
                                keepSending = false;
                            }
                            if (keepSending)
                            {
                                // Becomes false when any row's Delete returns false, that is, when
                                // the row was already gone or not removed. This does not stop the
                                // loop; it only goes to pendingUpdateDeleteResultCallback.
                                var deleteSucceeded = true;
                                try
                                {
                                    // The delete uses a separate connection and semaphore slot
                                    // from the read, so no connection stays open while the
                                    // callback is sent to the device.
                                    DbAccessWithSemaphore(ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_DeletePendingUpdate, () =>
                                    {
                                        using (var conn = DalFactory.GetDbConnection(mDbConnectionString))
                                        {
                                            conn.Open();
                                            var dbPendingUpdates = new PendingUpdateDb(conn);
                                            // The batch's row list, not the single top row,
                                            // decides what is deleted for batched callbacks.
                                            if (callback is IBatchedCallbackUpdate batchCallback)
                                            {
                                                // delete all batched updates
                                                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                                {
                                                    if (batchCallback.BatchedPendingUpdates != null)
                                                    {
                                                        foreach (var b in batchCallback.BatchedPendingUpdates)
                                                        {
                                                            if (!dbPendingUpdates.Delete(b))
                                                            {
                                                                deleteSucceeded = false;
                                                                Log.Write(Log.Type.DEBUG, "Batched Delete failed: " + b.LogInfo());
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Nothing is deleted in this case and
                                                        // deleteSucceeded stays true, so the prefetch queue
                                                        // is kept.
                                                        Log.Write(Log.Type.IMPORTANT, "Did not expect null BatchedPendingUpdate from " + priorityUpdate.LogInfo());
                                                    }
                                                },
                                                ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_BatchedDeletePendingUpdate);
                                            }
                                            else
                                            {
                                                // just one update
                                                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                                {
                                                    if (!dbPendingUpdates.Delete(priorityUpdate))
                                                    {
                                                        deleteSucceeded = false;
                                                        Log.Write(Log.Type.DEBUG, "Delete failed: " + priorityUpdate.LogInfo());
                                                    }
                                                },
                                                ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_DeletePendingUpdate);
                                            }
                                        }
                                    });
                                }
                                catch (Exception)
                                {
                                    // An exception in the delete stops the worker and starts a
                                    // retry. The rows remain and will be sent again.
                                    keepSending = false;
                                }
                                // Invoked only when the delete was attempted. The batched strategy
                                // stores the result and checks it on its next read.
                                pendingUpdateDeleteResultCallback?.Invoke(deleteSucceeded);
                            }
                            // Every non-null-row path that cleared keepSending ends here, except
                            // the channel failures above, which already armed the timer and jumped
                            // to the loop test.
                            if (!keepSending)
                                GiveUpAndTryAgainLater();
                        }
                        else
                            keepSending = false;
                    }
                }
                while (keepSending);
            }
            catch (Exception e)
            {
                Log.Write(e);
                GiveUpAndTryAgainLater();
            }
        }
        /// <summary>
        /// Method 2: each read fetches one top-priority row. Batch types still collect their batch
        /// with a limited database query through the two-argument overload.
        /// </summary>
        private void ProcessCallbackQueueSplitDbConnectUnbatched(object threadContext)
            => ProcessCallbackQueueSplitDbConnect(threadContext,
                (dbConnection) =>
                {
                    WcfPendingUpdate priorityUpdate = null;
                    ICallbackUpdate callback = null;
                    var keepSending = true;
                    SqlErrorCatcher.SqlToToolControlWrapper(() =>
                    {
                        priorityUpdate = new PendingUpdateDb(dbConnection).GetTopPriorityByLocationId(mDeviceLocationId);
                    },
                    ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_GetNextPendingUpdate);
                    // With no row, there is no callback, and the worker reads the null row as the
                    // end of work.
                    if (priorityUpdate != null)
                    {
                        try
                        {
                            callback = GetCallbackForPendingUpdate(priorityUpdate, dbConnection);
                        }
                        catch (Exception e)
                        {
                            // A build failure returns keepSending false with the row. The split
                            // worker then skips the delete and arms the retry timer, so the row
                            // stays for the next attempt.
                            Log.Write(e);
                            keepSending = false;
                        }
                    }
                    return (priorityUpdate, callback, keepSending);
                });

        /// <summary>
        /// Methods 3 and 4: up to mPendingUpdateReadBatchSize rows are prefetched into a local
        /// queue and consumed across loop iterations. The queue and lastDeleteSucceeded are
        /// captured locals, so they live only for this one worker run.
        /// </summary>
        private void ProcessCallbackQueueSplitDbConnectBatched(object threadContext)
        {
            var pendingUpdateQueue = default(Queue<WcfPendingUpdate>);
            var lastDeleteSucceeded = true;
            ProcessCallbackQueueSplitDbConnect(threadContext,
                (dbConnection) =>
                {
                    // A failed delete means the prefetched rows may no longer match the table, so
                    // they are dropped and a fresh read rebuilds the queue.
                    if (!lastDeleteSucceeded)
                    {
                        Log.Write("Last delete failed ... trashing the pending updates queue and starting over");
                        pendingUpdateQueue?.Clear();
                    }
                    // The table is read again only when the prefetched rows are used up. For
                    // example, with a batch size of 100, one read can feed 100 single-row sends.
                    if ((pendingUpdateQueue == null) || (pendingUpdateQueue.Count == 0))
                    {
                        var priorityUpdates = default(List<WcfPendingUpdate>);
                        SqlErrorCatcher.SqlToToolControlWrapper(() =>
                        {
                            priorityUpdates = new PendingUpdateDb(dbConnection).GetTopPriorityByLocationIdBatched(mDeviceLocationId, mPendingUpdateReadBatchSize);
                        }, ConditionLocations.DeviceCallbackRetriever_ProcessCallbackQueue_DbAccess_GetNextPendingUpdatesBatched);
                        // An empty or null result leaves the queue empty. pendingUpdate then stays
                        // null below, which tells the split worker there is no more work.
                        if (priorityUpdates?.Count > 0)
                            pendingUpdateQueue = new Queue<WcfPendingUpdate>(priorityUpdates);
                    }
                    WcfPendingUpdate pendingUpdate = default;
                    ICallbackUpdate callback = default;
                    var keepSending = true;
                    if (pendingUpdateQueue?.Count > 0)
                        callback = GetCallbackForPendingUpdate(pendingUpdateQueue, dbConnection, out pendingUpdate);
                    // keepSending is always true here. Errors from the read or the build surface
                    // as exceptions and go to the split worker's catch instead.
                    return (pendingUpdate, callback, keepSending);
                },
                (deleteSucceeded) => lastDeleteSucceeded = deleteSucceeded);
        }

        /// <summary>
        /// Test mode replaces the send with a 25 ms sleep, so the rest of the flow behaves the same
        /// without a channel.
        /// </summary>
        private void SendCallback(ICallbackUpdate callback)
        {
            if (mBypassChannelCallbacks)
            {
                Thread.Sleep(25);
                return;
            }
            // Only mode 4 lets ExecuteCallback send while the worker also sends, so only that mode
            // needs mSendCallbackLock.
            if (mProcessCallbackQueueMethod == 4)
            {
                lock (mSendCallbackLock)
                {
                    mChannelManager.SendCallback(callback);
                }
            }
            else
            {
                mChannelManager.SendCallback(callback);
            }
        }

        /// <summary>
        /// Runs the action while holding one slot of the process-wide semaphore. It waits up to
        /// 180000 ms (3 minutes), then throws a ServerTimeout condition with the caller's location.
        /// </summary>
        private void DbAccessWithSemaphore(ConditionLocations location, Action action)
        {
            // A fallback in case the semaphore was never created. Split workers only run when the
            // method is not 1, and that same case creates the semaphore.
            if (mDbSemaphore == null)
                GlobalInitializer();
            if (mDbSemaphore.WaitOne(180000))
            {
                try
                {
                    action.Invoke();
                }
                finally
                {
                    // Released in finally, so a throwing action cannot leak a slot and starve
                    // every other instance.
                    mDbSemaphore.Release();
                }
            }
            else
            {
                Log.Write(Log.Type.IMPORTANT, "timed out waiting for db semaphore");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServerTimeout, location, "device callback semaphore wait timed out"));
            }
        }
 
        /// <summary>
        /// Single-row entry point: when a batch type asks for its batch, the rows come from the
        /// database, filtered by the row's type and location and capped at the type's limit.
        /// </summary>
        private ICallbackUpdate GetCallbackForPendingUpdate(WcfPendingUpdate pendingUpdate, DbConnection dbConnection)
            => GetCallbackForPendingUpdate(pendingUpdate, dbConnection, x => new PendingUpdateDb(dbConnection).GetByTypeForLocationWithLimit(x.pendingUpdate.UpdateType, x.pendingUpdate.LocationId, x.limit));
        /// <summary>
        /// Prefetched-queue entry point. It dequeues the next row and, for batch types, takes the
        /// following rows of the same type from the queue itself without another query.
        /// </summary>
        private ICallbackUpdate GetCallbackForPendingUpdate(Queue<WcfPendingUpdate> pendingUpdatesQueue, DbConnection dbConnection, out WcfPendingUpdate pendingUpdate)
        {
            pendingUpdate = null;
            if ((pendingUpdatesQueue == null) || (pendingUpdatesQueue.Count == 0))
                return null;
            var peekUpdate = pendingUpdatesQueue.Peek();
            // Remote-request rows are checked against the database before sending. If
            // GetTopPriorityRemoteTypeByLocationId now returns a different row or none, the
            // prefetch is discarded and only that current row is kept.
            if (peekUpdate.UpdateType.IsRemoteRequestType())
            {
                var currentTopNonRemoteRequestPendingUpdate = new PendingUpdateDb(dbConnection).GetTopPriorityRemoteTypeByLocationId(mDeviceLocationId);
                if (peekUpdate.ID != currentTopNonRemoteRequestPendingUpdate?.ID)
                {
                    if (currentTopNonRemoteRequestPendingUpdate == null)
                        Log.Write(Log.Type.IMPORTANT, "Remote Pending Update not found ... trashing the pending updates queue to be safe");
                    pendingUpdatesQueue.Clear();
                    // When the database has no such row, a null is enqueued. Dequeue then returns
                    // null and the overload below returns null, so the worker sees no row and
                    // stops.
                    pendingUpdatesQueue.Enqueue(currentTopNonRemoteRequestPendingUpdate);
                }
            }
            pendingUpdate = pendingUpdatesQueue.Dequeue();
            return GetCallbackForPendingUpdate(
                pendingUpdate,
                dbConnection,
                x =>
                {
                    var workList = new List<WcfPendingUpdate> { x.pendingUpdate };
                    // Gathers rows only while they are consecutive and share the row's type. For
                    // example, with a MasterTool limit of 100 and a queue of MasterTool a,
                    // MasterTool b, MasterToolData c, the batch is a and b, and c stays queued.
                    while ((pendingUpdatesQueue.Count > 0)
                        && (workList.Count < x.limit)
                        && (pendingUpdatesQueue.Peek().UpdateType == x.pendingUpdate.UpdateType))
                    {
                        workList.Add(pendingUpdatesQueue.Dequeue());
                    }
                    return workList;
                });
        }
        /// <summary>
        /// Turns one pending row into the callback to send, reading current data over the given
        /// connection. A null return tells the worker to delete the row without sending. The batch
        /// delegate is invoked only for the DefaultTool, MasterTool and MasterToolData types.
        /// </summary>
        private ICallbackUpdate GetCallbackForPendingUpdate(WcfPendingUpdate pendingUpdate, DbConnection dbConnection, Func<(int limit, WcfPendingUpdate pendingUpdate), List<WcfPendingUpdate>> getCallbackBatch)
        {
            if (pendingUpdate == null)
                return null;
            // Devices without their own database receive only the types marked
            // SendToDeviceWithoutLocalDb. For all others, null is returned and the row is removed
            // unsent.
            if (!(mDeviceHasLocalDb || pendingUpdate.UpdateType.SendToDeviceWithoutLocalDb()))
                return null;
            switch (pendingUpdate.UpdateType)
            {
                case PendingUpdateTypes.AuditType:
                    {
                        var auditType = new WcfAuditTypeGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        // A missing audit type is sent as a delete that carries only the id, so
                        // the device can drop its copy.
                        if (auditType == null)
                            return new AuditTypeUpdateCallback(new WcfAuditTypeUpdate { AuditType = new WcfAuditType(pendingUpdate.UpdateId), Delete = true });
                        else
                        {
                            return new AuditTypeUpdateCallback(new WcfAuditTypeUpdate
                            {
                                AuditType = auditType,
                                Locations = new AuditTypesLocationsDb(dbConnection).GetLocationsForAuditType(auditType.Id).ToArray(),
                                MaintenanceTypes = new AuditTypesMaintenanceTypesDb(dbConnection).GetMaintenanceTypesForAuditType(auditType.Id).ToArray(),
                                StatusTypes = new AuditTypesStatusTypesDb(dbConnection).GetStatusTypesForAuditType(auditType.Id).ToArray()
                            });
                        }
                    }
                case PendingUpdateTypes.Automation:
                    // A missing automation is sent as an object built from the id alone.
                    return new AutomationUpdateCallback(new WcfAutomationGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId) ?? new WcfAutomation(pendingUpdate.UpdateId));
                case PendingUpdateTypes.Category:
                    {
                        var category = new WcfCategoryGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        WcfCategoryUpdate cat;
                        if (category == null)
                            cat = new WcfCategoryUpdate(pendingUpdate.UpdateId);
                        else
                            cat = new WcfCategoryUpdate(category.Id, category.Name, new CategoryMasterToolsDb(dbConnection).GetMasterToolsForCategory(category.Id));
                        return new CategoryUpdateCallback(cat);
                    }
                case PendingUpdateTypes.Certification:
                    {
                        var cert = new WcfCertificationGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (cert == null)
                            cert = new WcfCertification { Id = pendingUpdate.UpdateId, Delete = true };
                        return new CertificationUpdateCallback(cert);
                    }
                case PendingUpdateTypes.Customization:
                    return new CustomizationUpdateCallback(new WcfCustomizationUpdateGetter(dbConnection).GetPendingUpdate(pendingUpdate.UpdateId));
                case PendingUpdateTypes.DefaultTool:
                    {
                        // All rows in the batch are returned in the callback, including those
                        // whose default tool no longer exists, so they are all deleted after the
                        // send.
                        var pendingUpdates = getCallbackBatch.Invoke((DEFAULT_TOOL_PENDING_UPDATE_BATCH_SIZE, pendingUpdate));
                        var defTools = new List<WcfDefaultTool>(pendingUpdates.Count);
                        var defGetter = new WcfDefaultToolGetter(dbConnection);
                        foreach (var p in pendingUpdates)
                        {
                            var dt = defGetter.GetByPrimaryKey(p.UpdateId);
                            if (dt != null)
                                defTools.Add(dt);
                            else
                                Log.Write(Log.Type.DEBUG, $"Default tool id {p.UpdateId} does not exist for pending update");
                        }
                        return new DefaultToolUpdateCallback(defTools, pendingUpdates);
                    }
                case PendingUpdateTypes.Employee:
                    {
                        var employeeUpdate = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        // Employees, groups, locations, generic locations and status types that no
                        // longer exist produce null. The row is then deleted without anything
                        // being sent.
                        if (employeeUpdate == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"Employee id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }
                        return new EmployeeUpdateCallback(employeeUpdate);
                    }
                case PendingUpdateTypes.IssueRule:
                    return new IssueRuleUpdateCallback(new WcfIssueRuleGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId) ?? new WcfIssueRule(pendingUpdate.UpdateId));
                case PendingUpdateTypes.Group:
                    {
                        var group = new WcfGroupUpdateGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (group == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"Group id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }
                        return new GroupUpdateCallback(group);
                    }
                case PendingUpdateTypes.LocalFileServer:
                    {
                        var lfs = new WcfLocalFileServerGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (lfs == null)
                            lfs = new WcfLocalFileServer { Id = pendingUpdate.UpdateId, Delete = true };
                        return new LocalFileServerUpdateCallback(lfs);
                    }
                case PendingUpdateTypes.Location:
                    {
                        var loc = new WcfLocationUpdateGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (loc == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"Location id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }

                        return new LocationUpdateCallback(loc);
                    }
                case PendingUpdateTypes.LocationFavorite:
                    {
                        // No existence check is made here: UpdateId is the location id, and the
                        // callback pairs it with whatever contact id the lookup returns.
                        var contactId = new LocationsContactsDb(dbConnection).GetContactIdForLocationId(pendingUpdate.UpdateId);
                        return new LocationContactUpdateCallback(new WcfIdRelation { Id1 = pendingUpdate.UpdateId, Id2 = contactId });
                    }
                case PendingUpdateTypes.LocationGeneric:
                    {
                        var loc = new LocationGenericDb(dbConnection, true).GetById(pendingUpdate.UpdateId);
                        if (loc == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"LocationGeneric id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }
                        return new LocationGenericUpdateCallback(loc);
                    }
                case PendingUpdateTypes.LocationGenericFavorites:
                    {
                        var loc = new WcfLocationGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (loc == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"Location id {pendingUpdate.UpdateId} does not exist for pending update (favorites)");
                            return null;
                        }
                        // A deactivated location is skipped like a missing one: null is returned
                        // and the row is removed unsent.
                        if (loc.Deactivated)
                        {
                            Log.Write(Log.Type.DEBUG, $"Location id {pendingUpdate.UpdateId} is deactivate ... ignore the pending update");
                            return null;
                        }
                        return new LocationUpdateCallback(new WcfLocationUpdate
                        {
                            Location = loc,
                            LocationFavoriteIds = new WcfLocationsFavoritesGetter(dbConnection).FilterByLocationId(pendingUpdate.UpdateId)
                                .Select(fav => fav.Id2)
                                .ToList()
                        });
                    }
                case PendingUpdateTypes.LocationTemplate:
                    {
                        var lt = new LocationTemplateDb(dbConnection, true).GetById(pendingUpdate.UpdateId);
                        if (lt == null)
                            lt = new WcfTemplateUpdate { Id = pendingUpdate.UpdateId, Delete = true };
                        return new LocationTemplateUpdateCallback(lt);
                    }
                case PendingUpdateTypes.LocationTree:
                    // This type ignores UpdateId and always sends the complete link list of the
                    // tree.
                    return new LocationTreeUpdateCallback(new LocationTreeDb(dbConnection).GetCompleteLinkList().ToArray());
                case PendingUpdateTypes.MaintenanceType:
                    {
                        var mt = new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (mt == null)
                            mt = new WcfMaintenanceType { Id = pendingUpdate.UpdateId, Delete = true };
                        return new MaintenanceTypeCallback(mt);
                    }
                case PendingUpdateTypes.MasterTool:
                    {
                        var pendingUpdates = getCallbackBatch.Invoke((MASTER_TOOL_PENDING_UPDATE_BATCH_SIZE, pendingUpdate));
                        var mts = new List<WcfMasterToolUpdate>(pendingUpdates.Count);
                        foreach (var p in pendingUpdates)
                        {
                            // Master tools that no longer exist are skipped in the payload, but
                            // pendingUpdates still lists their rows, so those rows are deleted
                            // along with the batch.
                            var mt = MasterToolUpdater.GetMasterToolUpdate(p.UpdateId, dbConnection, mUdfCache, false);
                            if (mt == null)
                                continue;
                            // old devices don't know what to do with multiple kit templates
                            // so we just send a null one ... no harm done because we don't
                            // munge with the kit templates on a device
                            mt.KitTemplate = null;
                            mts.Add(mt);
                        }
                        return new MasterToolsUpdateCallback(callbackUpdates: mts, updates: pendingUpdates);
                    }
                case PendingUpdateTypes.MasterToolData:
                    {
                        var pendingUpdates = getCallbackBatch.Invoke((MASTER_TOOL_DATA_PENDING_UPDATE_BATCH_SIZE, pendingUpdate));
                        var mtd = new WcfMasterToolDataGetter(dbConnection);
                        var mts = new List<WcfMasterToolUpdate>(pendingUpdates.Count);
                        foreach (var p in pendingUpdates)
                        {
                            var data = mtd.GetByPrimaryKey(p.UpdateId);
                            // Missing data still adds an entry with an empty WcfMasterToolData, so
                            // each pending row in the batch has a matching payload entry.
                            mts.Add(new WcfMasterToolUpdate(p.UpdateId) { MasterToolData = data ?? new WcfMasterToolData() });
                        }
                        return new MasterToolsUpdateCallback(callbackUpdates: mts, updates: pendingUpdates);
                    }
                case PendingUpdateTypes.MasterToolComplete:
                    {
                        // The single-row complete update returns null for a missing tool; unlike
                        // the batched MasterTool case, its KitTemplate is left as read.
                        var mt = MasterToolUpdater.GetMasterToolUpdate(pendingUpdate.UpdateId, dbConnection, mUdfCache, false);
                        if (mt == null)
                        {
                            return null;
                        }
                        return new MasterToolsUpdateCallback(callbackUpdates: new List<WcfMasterToolUpdate> { mt }, updates: new List<WcfPendingUpdate> { pendingUpdate });
                    }
                case PendingUpdateTypes.MasterToolKitTemplate:
                    return new MasterToolsUpdateCallback(
                        callbackUpdates: new List<WcfMasterToolUpdate>
                        {
                            new WcfMasterToolUpdate(pendingUpdate.UpdateId)
                            {
                                // Sends only the kit template children of this master tool, found
                                // by parent id, in an update that carries just that id.
                                KitTemplate = new WcfMasterToolParentChildGetter(dbConnection).FilterByParentId(pendingUpdate.UpdateId).ToArray()
                            }
                        },
                        updates: new List<WcfPendingUpdate> { pendingUpdate });
                case PendingUpdateTypes.ServiceParameter:
                    // Parameters are sent as a whole set, whatever UpdateId the row carries.
                    return new ParametersUpdateCallback(new ServiceParametersDb(dbConnection).GetServiceParameters());
                case PendingUpdateTypes.Profile:
                    {
                        var pro = new WcfProfileGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (pro == null)
                            pro = new WcfProfile { Id = pendingUpdate.UpdateId, Delete = true };
                        return new ProfileUpdateCallback(pro);
                    }
                case PendingUpdateTypes.ProfileGroupGrant:
                    {
                        var profile = new WcfProfileGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        // Grants for a deleted profile are dropped and the row is removed unsent;
                        // the profile's own deletion goes through the Profile type.
                        if (profile == null)
                        {
                            Log.Write(Log.Type.DEBUG, "Ignoring pending profiles granting update for deleted profile");
                            return null;
                        }
                        return new ProfilesGrantingUpdateCallback(new WcfProfilesGrantingUpdate
                        {
                            ProfileId = pendingUpdate.UpdateId,
                            ProfilesGranted = new ProfilesGrantingDb(dbConnection).GetProfilesGrantingForId(pendingUpdate.UpdateId).ToArray()
                        });
                    }
                case PendingUpdateTypes.ScheduledReport:
                    {
                        var sr = new WcfScheduledReportGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (sr == null)
                            sr = new WcfScheduledReport { Id = pendingUpdate.UpdateId, Delete = true };
                        return new ScheduledReportUpdateCallback(sr);
                    }
                case PendingUpdateTypes.Shift:
                    {
                        var sh = new WcfShiftGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (sh == null)
                            sh = new WcfShift { Id = pendingUpdate.UpdateId, Delete = true };
                        return new ShiftUpdateCallback(sh);
                    }
                case PendingUpdateTypes.StatusType:
                    {
                        var st = new WcfStatusTypeGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (st == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"StatusType id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }
                        return new StatusTypeUpdateCallback(st);
                    }
                case PendingUpdateTypes.Unit:
                    {
                        var un = new WcfUnitGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (un == null)
                            un = new WcfUnit { Id = pendingUpdate.UpdateId, Delete = true };
                        return new UnitUpdateCallback(un);
                    }
                case PendingUpdateTypes.UserDefinedField:
                    {
                        var udf = new WcfUserDefinedFieldGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        if (udf == null)
                            udf = new WcfUserDefinedField { ID = pendingUpdate.UpdateId, Delete = true, TargetTable = UserDefinedFieldTargets.Location, DataType = UserDefinedFieldDataTypes.BOOL };
                        return new UserDefinedFieldUpdateCallback(udf);
                    }
                case PendingUpdateTypes.Verification:
                    {
                        var ver = new WcfVerificationGetter(dbConnection).GetByPrimaryKey(pendingUpdate.UpdateId);
                        var vu = ver == null
                            ? new WcfVerificationUpdate { Delete = true, Verification = new WcfVerification { Id = pendingUpdate.UpdateId } }
                            : new WcfVerificationUpdate
                            {
                                Verification = ver,
                                Delete = false,
                                MasterToolIdsForIssue = new MasterToolDb(dbConnection, true, mUdfCache).GetIdsForIssueVerification(ver.Id).ToArray(),
                                MasterToolIdsForReturn = new MasterToolDb(dbConnection, true, mUdfCache).GetIdsForReturnVerification(ver.Id).ToArray()
                            };
                        return new VerificationUpdateCallback(vu);
                    }
                case PendingUpdateTypes.DeviceConfiguration:
                    {
                        // UpdateId is used as the device's inventory location id, both for this
                        // lookup and for the parent location lookup.
                        var device = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(pendingUpdate.UpdateId);
                        if (device == null)
                        {
                            Log.Write(Log.Type.DEBUG, $"Device for location id {pendingUpdate.UpdateId} does not exist for pending update");
                            return null;
                        }
                        int? parentLocationId = new WcfLocationGetter(dbConnection).GetByChildLocationId(pendingUpdate.UpdateId)?.Id;

                        // The tool, its master tool and its default tool are read only when the
                        // device has a tool id; otherwise all three are sent as null.
                        var tool = device.ToolId == null
                            ? null
                            : new WcfToolGetter(dbConnection).GetByPrimaryKey(device.ToolId.Value);
                        var master = tool == null
                            ? null
                            : new WcfMasterToolGetter(dbConnection, mUdfCache).GetByPrimaryKey(tool.MasterToolID);
                        var def = tool == null
                            ? null
                            : new WcfDefaultToolGetter(dbConnection).GetByPrimaryKey(tool.DefaultToolID);
                        return new DeviceUpdateCallback(new WcfDeviceUpdate { Device = device, Tool = tool, MasterTool = master, DefaultTool = def, ParentLocationId = parentLocationId });
                    }
                case PendingUpdateTypes.ToolQuantityMonitor:
                    // This type needs two keys: UpdateId as the location and ToolId as the master
                    // tool.
                    var mon = new ToolQuantityMonitorsDb(dbConnection).GetByIds(pendingUpdate.UpdateId, pendingUpdate.ToolId);
                    if (mon == null)
                    {
                        Log.Write(Log.Type.DEBUG, $"ToolQuantityMonitor for location id {pendingUpdate.UpdateId} master tool id {pendingUpdate.ToolId} does not exist for pending update ... sending deleted value");
                        // A missing monitor is sent as a bare object holding only the two ids, so
                        // the device learns the monitor is gone.
                        return new ToolQuantityMonitorCallback(new WcfToolQuantityMonitor { MasterToolID = pendingUpdate.ToolId, LocationID = pendingUpdate.UpdateId });
                    }
                    return new ToolQuantityMonitorCallback(mon);
                // The issued-tool cases combine PendingUpdateTypes flags. The combination decides
                // whether UpdateId goes into the second, third or fourth constructor argument.
                case PendingUpdateTypes.IssuedTool:
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId, null, pendingUpdate.UpdateId, null, pendingUpdate.TimeUpdated, pendingUpdate.SecondaryId);
                case PendingUpdateTypes.IssuedTool | PendingUpdateTypes.IssuedMaintenance:
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId, pendingUpdate.UpdateId, null, null, pendingUpdate.TimeUpdated, pendingUpdate.SecondaryId);
                case PendingUpdateTypes.IssuedTool | PendingUpdateTypes.IssuedVerification:
                case PendingUpdateTypes.IssuedTool | PendingUpdateTypes.IssuedVerification | PendingUpdateTypes.IssuedMaintenance:
                    {
                        // esoteric: since the device sends us a ToolChangeUpdate (STATUS | ISSUE rather than just ISSUE)
                        // we want to send it back to the device as such (since this data is probably what the Tool Change
                        // Response is based on)

                        var toolChangeId = pendingUpdate.SecondaryId;
                        // A tool change holding one status entry built from the row. The last
                        // status argument is true only when all three issued flags are set.
                        var toolChanges = new List<WcfToolChangeUpdate>
                        {
                            new WcfToolChangeUpdate(
                                toolId:  pendingUpdate.ToolId,
                                tool: null,
                                issue: null,
                                newStatus: new WcfToolStatusUpdate[]
                                {
                                    new WcfToolStatusUpdate(
                                        new WcfToolStatus(pendingUpdate.ToolId, pendingUpdate.UpdateId, pendingUpdate.TimeUpdated, (int?)null, toolChangeId, null),
                                        toolChangeId,
                                        default,
                                        pendingUpdate.UpdateType == (PendingUpdateTypes.IssuedTool | PendingUpdateTypes.IssuedVerification | PendingUpdateTypes.IssuedMaintenance))
                                },
                                maintenance: null,
                                newToolMasterInfo: null,
                                eventLog: null,
                                toolsParentChild: null,
                                toolsParentChildReferenceId: null,
                                externalMasterIds: null,
                                newCertificationIds: null)
                        };
                        return new ToolChangeUpdateCallback(toolChanges, toolChangeId, null);
                    }
                // The verification-data flag places UpdateId in the fourth argument, and the other
                // two id slots are null.
                case PendingUpdateTypes.IssuedTool | PendingUpdateTypes.IssuedVerificationData:
                    return new IssuedToolUpdateCallback(pendingUpdate.ToolId, null, null, pendingUpdate.UpdateId, pendingUpdate.TimeUpdated, pendingUpdate.SecondaryId);
                case PendingUpdateTypes.WorkOrderWhiteList:
                    // Sends the full white list, whatever id the row carries.
                    return new WorkOrderWhiteListUpdateCallback(new WcfWorkOrderWhiteListUpdate { WhiteList = new WorkOrderWhiteListGetter(dbConnection).GetAll().ToArray() });
                default:
                    // Unknown types are logged and return null, so their rows are deleted without
                    // being sent.
                    Log.Write(Log.Type.IMPORTANT, $"Did not implement callback retriever for {pendingUpdate.LogInfo()}");
                    break;
            }
            return null;
        }

        /// <summary>
        /// Range-checks a preference value. For example, tx(0, name, 100, 1, 200) logs and returns
        /// 100, while tx(150, name, 100, 1, 200) returns 150. Both bounds are inclusive.
        /// </summary>
        internal static int tx(int value, string name, int defaultValue, int minValue = 1, int maxValue = Int32.MaxValue)
        {
            if ((value < minValue) || (value > maxValue))
            {
                Log.Write($"Uninitialized or invalid allowed {name} value of {value}, defaulting to {defaultValue}");
                return defaultValue;
            }
            return value;
        }
    }
}
