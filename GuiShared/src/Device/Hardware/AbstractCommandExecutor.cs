/*
 * Serializes commands to one hardware device so that at most one command provider waits for a
 * response at a time. SendCommandToDevice either makes a provider the active one or queues it, and
 * sends the active command through a CommunicationRetryer, which resends it on timeout and reports
 * failure. Subclasses handle MessageReceived and pass payloads to ProcessResponse, where the
 * active provider decides whether the response completes it. Completion or retry failure clears
 * the active provider, runs its Finished in the background and sends the next queued provider.
 * mActiveCommandProvider and the queue are shared state guarded by mCommandQueueLock.
 */
using System;
using System.Collections.Generic;
using Common;
using ToolControlHardware.Communication.Commands;
using GuiShared.Device.Hardware.Interfaces;

namespace GuiShared.Device.Hardware
{
    public abstract class AbstractCommandExecutor<TCmd>
    {
        protected IHwCommInterface<TCmd> mHardwareInterface;
        /// <summary>
        /// Providers that arrived while another was active, sent first-in first-out as each active
        /// one completes.
        /// </summary>
        readonly Queue<IGenericCommandProvider<TCmd>> mCommandQueue = new Queue<IGenericCommandProvider<TCmd>>();

        readonly object mCommandQueueLock = new object();
        protected readonly string mDeviceName;
        /// <summary>
        /// Non-null from the moment a provider is accepted until its response completes it, its
        /// retries run out, or the executor is disposed.
        /// </summary>
        IGenericCommandProvider<TCmd> mActiveCommandProvider;
        CommunicationRetryer mRetryMonitor;

        protected AbstractCommandExecutor(IHwCommInterface<TCmd> hardwareInterface, string deviceName, int commandRetryAttempts, int deviceId = 0, bool suppressQueuedLogs = false)
        {
            mDeviceName = deviceName;
            DeviceId = deviceId;
            mHardwareInterface = hardwareInterface;
            mHardwareInterface.ConnectionChangedEvent += OnHardwareInterfaceConnectionChangedEvent;
            mHardwareInterface.MessageReceived += OnHardwareInterfaceMessageReceivedEvent;
            mRetryMonitor = new CommunicationRetryer(commandRetryAttempts, suppressQueuedLogs, deviceName);
        }

        public virtual void Dispose()
        {
            if (mHardwareInterface != null)
            {
                mHardwareInterface.ConnectionChangedEvent -= OnHardwareInterfaceConnectionChangedEvent;
                mHardwareInterface.MessageReceived -= OnHardwareInterfaceMessageReceivedEvent;
                mHardwareInterface.Dispose();
                mHardwareInterface = null;
            }
            // Queued providers are dropped without Finished being called; only the active one can
            // be finished here, and only if the subclass opts in below.
            mCommandQueue.Clear();
            if (CompleteActiveCommandAtDispose)
            {
                CompleteCommandProvider();
            }
            else
            {
                mActiveCommandProvider = null;
            }

            if (mRetryMonitor != null)
            {
                mRetryMonitor.Dispose();
                mRetryMonitor = null;
            }
        }

        /// <summary>
        /// When false, Dispose forgets the active provider without calling its Finished.
        /// </summary>
        protected virtual bool CompleteActiveCommandAtDispose => false;
        public int DeviceId { get; }

        public void SendCommandToDevice(IGenericCommandProvider<TCmd> provider)
        {
            lock (mCommandQueueLock)
            {
                if (mActiveCommandProvider != null)
                {
                    Common.Log.Write(Log.Type.ERROR,
                        $"Got request send command {provider.GetHardwareCommand()} to device {mDeviceName} while waiting for previous command response ... queue the command");
                    // The provider keeps its place in line and is sent later by
                    // CompleteCommandProvider.
                    mCommandQueue.Enqueue(provider);
                    return;
                }

                // Claimed under the lock so a concurrent caller sees it and queues instead of
                // sending a second command.
                mActiveCommandProvider = provider;
                mActiveCommandProvider.DeviceID = mDeviceName;
            }
            // Sent outside the lock, so the lock is not held while the hardware write and the
            // retryer run.
            SendCommandToDevice(provider.GetHardwareCommand(), provider.GetCommandPayload(), provider.TimeoutMillisecs, provider);
        }


        void SendCommandToDevice(TCmd command, byte[] payload, int timeoutMillisecs, IGenericCommandProvider<TCmd> provider)
        {
            // The failure lambda captures this provider, so a late failure can only complete this
            // provider and not one that replaced it.
            mRetryMonitor.SendCommandWithRetry(() => mHardwareInterface.CommandSend(command, payload), () => OnRetryMonitorFailed(provider), timeoutMillisecs, command.ToString());
        }

        void OnRetryMonitorFailed(IGenericCommandProvider<TCmd> provider)
        {
            Common.Log.Write(Common.Log.Type.IMPORTANT, "Retry monitor failed");
            CompleteCommandProvider(provider);
        }

        void CompleteCommandProvider()
        {
            CompleteCommandProvider(null);
        }

        void CompleteCommandProvider(IGenericCommandProvider<TCmd> expected)
        {
            lock (mCommandQueueLock)
            {
                var temp = mActiveCommandProvider;
                // With expected null (the Dispose path) any active provider is completed;
                // otherwise a stale completion for a provider that is no longer active returns
                // without effect.
                if (temp == null || (expected != null && !ReferenceEquals(temp, expected)))
                {
                    return;
                }
                mActiveCommandProvider = null;
                // Finished runs on a background task so the provider's completion code never runs
                // while this lock is held.
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    temp?.Finished();
                });
                if (mCommandQueue.Count != 0)
                {
                    // The lock is re-entrant on this thread, so the nested lock taken by
                    // SendCommandToDevice succeeds and the next provider becomes active before any
                    // other caller can slip in.
                    SendCommandToDevice(mCommandQueue.Dequeue());
                }
            }
        }

        protected IGenericCommandProvider<TCmd> ProcessResponse(byte[] payload,
            bool restartTimerOnIncomplete = false)
        {
            // Read once so the same provider is processed, completed and returned even if
            // completion clears the field.
            var origProvider = mActiveCommandProvider;
            if (origProvider != null)
            {
                // True means the response finished the command; this stops the retry timer before
                // the provider is completed.
                if (origProvider.ProcessResponse(payload))
                {
                    mRetryMonitor.CommandWasSuccessful();
                    CompleteCommandProvider(origProvider);
                }
                else if (restartTimerOnIncomplete)
                {
                    // A partial, multi-part response extends the timeout instead of letting the
                    // retryer resend the command.
                    mRetryMonitor.RefreshTimeoutTimer(origProvider.TimeoutMillisecs);
                }
            }
            else
            {
                Common.Log.Write(Log.Type.ERROR, "Unexpected response received: " + PayloadConvertToString(payload));
            }

            // Returned so the subclass can inspect which command the payload answered; null means
            // no command was waiting.
            return origProvider;
        }

        protected virtual string PayloadConvertToString(byte[] payload)
        {
            return payload.ToHexString();
        }

        public event Action ConnectionLostEvent;

        protected abstract void OnHardwareInterfaceMessageReceivedEvent(TCmd command, byte[] payload);

        protected virtual void OnHardwareInterfaceConnectionChangedEvent(object sender, bool isConnected)
        {
            Common.Log.Write($"{mDeviceName} Connection status is {isConnected}");
            if (!isConnected)
            {
                // Only a loss of connection is forwarded to listeners; reconnection is just
                // logged.
                ConnectionLostEvent?.Invoke();
            }
        }
    }
}
