/*
 * Delivers callback updates to one admin client in order, on a thread-pool worker, so callers
 * never wait on the network. AddCallback queues an update and starts a worker only when none is
 * running. The worker drains the queue through CallbackChannel.SendCallback. The busy flag is set
 * and cleared only under the queue lock, so at most one worker runs, and an update added after the
 * worker finds the queue empty starts a new one.
 */
using System.Collections.Generic;
using System.Threading;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;

namespace ToolControlService.CallbackManagement
{
    public class AdminCallbackRetriever : ICallbackRetriever
    {
        /// <summary>
        /// Must be set before the first queued update is processed; the ChannelManager constructor
        /// assigns itself here.
        /// </summary>
        public ChannelManager CallbackChannel { protected get; set; }

        private readonly Queue<ICallbackUpdate> mCallbackQueue = new Queue<ICallbackUpdate>();
        private readonly object mQueueLock = new object();
        /// <summary>
        /// True from the moment a worker is queued until that worker sees an empty queue.
        /// </summary>
        private volatile bool mCallbackBusy;

        #region Public Methods

        public void AddCallback(ICallbackUpdate callback)
        {
            lock (mQueueLock)
            {
                mCallbackQueue.Enqueue(callback);

                if (!mCallbackBusy)
                {
                    mCallbackBusy = true;
                    // The flag is set before the worker starts, so a second AddCallback during the
                    // start-up does not start another worker.
                    ThreadPool.QueueUserWorkItem(ProcessCallbackQueue);
                }
            }
        }

        public void ExecuteCallback(ICallbackUpdate callback)
        {
            // Not allowed to execute callbacks on an admin
            throw new System.NotSupportedException();
        }

        #endregion Public Methods

        #region Private Methods

        private ICallbackUpdate PullCallbackFromQueue()
        {
            lock (mQueueLock)
            {
                ICallbackUpdate callback;
                if (mCallbackQueue.Count > 0)
                {
                    callback = mCallbackQueue.Dequeue();
                }
                else
                {
                    // Clearing the flag here, inside the same lock that AddCallback uses, means no
                    // update can be left queued without a worker.
                    mCallbackBusy = false;
                    callback = null;
                }
                return callback;
            }
        }

        /// <summary>
        /// Runs on a pool thread and sends updates first-in first-out until PullCallbackFromQueue
        /// returns null.
        /// </summary>
        private void ProcessCallbackQueue(object threadContext)
        {
            bool callbackQueueProcessing = true;
            while (callbackQueueProcessing)
            {
                var nextMessage = PullCallbackFromQueue();
                if (nextMessage != null)
                {
                    try
                    {
                        CallbackChannel.SendCallback(nextMessage);
                    }
                    catch (ToolControlException)
                    {
                        // A failed send is skipped and the worker goes on; it stops only at an
                        // empty queue, which clears mCallbackBusy.
                    }
                }
                else
                {
                    callbackQueueProcessing = false;
                }
            }
        }

        #endregion Private Methods
    }
}
