/*
 * Keeps one device's duplex WCF channel to the service connected and pushes locally queued work to
 * it from one background thread. BackgroundProcess connects (with optional step-by-step
 * diagnostics), downloads the license and device keys after each connect, then drains pending
 * updates, event logs and file-transfer requests from the local database before sleeping on
 * mLockObject. Event-aggregator handlers and one-shot timers wake it through
 * KickBackgroundProcess, while IsConnected, two back-off flags and their timers decide what each
 * pass attempts. Failures per location are kept in mCommunicationErrors and mirrored to the
 * device's CommunicationError status, and disconnection is mirrored to its Locked status.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Transactions;

using Common;
using Common.Timers;

using Database;
using Database.Getters;
using Database.UpdateManagers;
using Database.Update;
using GuiShared.Diagnostics;

using Database.ChangeLogging;

using ToolControlSystem;
using GuiShared.FileManagement;
using GuiShared.GuiUpdaters;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Common.EventAggregator;
using Common.EventAggregator.Events;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Enums;

namespace GuiShared.ServiceInterface
{
    using GuiShared.Automations;
    using GuiShared.Events;

    /// <summary>
    /// Owns the channel factories, the timers and the background thread for one device. Every
    /// connect attempt and flush runs on that thread, while event handlers only set flags and pulse
    /// mLockObject. When built with immediateConnect false no thread is started, so TryConnect and
    /// the handlers' pulses have nothing waiting on them.
    /// </summary>
    public class DeviceServiceConnectionManager
    {
        /// <summary>
        /// Set lazily by GetServiceInterface or replaced on every connect attempt in
        /// ConnectToService, and left assigned after the connection breaks, so a non-null value
        /// does not mean connected; IsConnected is the state to check.
        /// </summary>
        public IDeviceService DeviceService { get; private set; }

        /// <summary>
        /// Creates a new streaming channel on every read. mStreamChannelFactory is assigned only in
        /// ConnectToService, after the service's Connect reply supplies the streaming port, so
        /// before such a reply this getter has no factory to use.
        /// </summary>
        public IFileStreamService StreamService { get { return mStreamChannelFactory.CreateChannel(); } }

        private bool mIsConnected = false;

        public bool IsConnected
        {
            get { return mIsConnected; }
            // The side effects run on every assignment, even when the value does not change. In
            // auto mode both back-offs are cancelled, a connect stops the retry timer, and a
            // disconnect drops the stream token and restarts the retry timer before the status
            // event is published. The constructor's first assignment happens before
            // mAutoConnectionMode is set, so only the Locked status update below runs then.
            private set
            {
                mIsConnected = value;
                if (mAutoConnectionMode)
                {
                    mFileTransferWaitTimer?.Stop();
                    mFileTransferConditionWaitActive = false;
                    mPendingUpdateEventLogWaitTimer?.Stop();
                    mPendingUpdateEventLogConditionWaitActive = false;
                    if (value)
                    {
                        mRetryTimer?.Stop();
                    }
                    else
                    {
                        // A new stream token is requested only on the next successful connect with
                        // a matching version.
                        mInfo.StreamToken = null;
                        mRetryTimer?.Start();
                    }
                    mInfo.EventManager.GetEvent<ServiceConnectionStatusUpdatedEvent>().Publish(value);
                }

                // In either mode the Locked status is raised while disconnected and cleared once
                // connected; a failure here is only logged, so the change of connection state
                // itself is kept.
                try
                {
                    DeviceStatusHelper.UpdateDeviceStatusState(
                        (value ? false : true),
                        ToolStatuses.Locked,
                        mInfo,
                        (int)mInfo.Device.ToolId,
                        false,
                        null,
                        false);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
        }
        /// <summary>
        /// Back-off flags: while one is true, each pass skips that category (pending updates with
        /// event logs, or file transfers) until its timer expires, a pulse with bypass clears it,
        /// or IsConnected is assigned. They are volatile because timer callbacks and event handlers
        /// write them from other threads.
        /// </summary>
        volatile bool mPendingUpdateEventLogConditionWaitActive = false;
        volatile bool mFileTransferConditionWaitActive = false;
        /// <summary>
        /// Set from ServicePendingUpdatePauseRequestEvent; while true,
        /// FlushTopPriorityPendingUpdate sleeps one second per call instead of sending, so the
        /// pending-update loop idles until the flag is cleared or mCancel is set.
        /// </summary>
        volatile bool mPendingUpdatePauseRequested = false;

        /// <summary>
        /// Makes the first failed connection attempt assign IsConnected = false explicitly, which
        /// in auto mode publishes the disconnected status and starts the retry timer; later
        /// failures leave the setter alone.
        /// </summary>
        private bool mInitialConnectionAttemptMade = false;

        readonly DuplexChannelFactory<IDeviceService> mChannelFactory;
        ChannelFactory<IFileStreamService> mStreamChannelFactory;
        IDeviceServiceCallback mCallbackHandler;

        readonly IDeviceInfoBase mInfo;

        /// <summary>
        /// Set on each successful connect and cleared only after both the license and the
        /// device-key downloads succeed.
        /// </summary>
        bool mPostConnectionDownloadPending;

        /// <summary>
        /// Monitor for the background thread's Wait and for every Pulse sent by
        /// KickBackgroundProcess.
        /// </summary>
        readonly object mLockObject = new object();
        /// <summary>
        /// Once true the background loop exits at the top of its next pass; set by Dispose, by a
        /// ToolDeactivated result and after a software update download.
        /// </summary>
        volatile bool mCancel = false;

        readonly string mSerialNumber;

        readonly ServiceConnectionParameters mServiceConnectionParams;
        readonly bool mAutoConnectionMode;

        /// <summary>
        /// Version whose update package was already downloaded; a later connect reporting the same
        /// version does not download it again and only shows a restart-pending detail.
        /// </summary>
        string mSoftwareUpdatePending;

        /// <summary>
        /// Each OneShotTimer here is constructed with one of these intervals; the two back-off
        /// timers are instead started with a random delay of 120 to 299 seconds.
        /// </summary>
        const int RETRY_CONNECT_INTERVAL_MILLISECONDS = 30000;
        OneShotTimer mRetryTimer;
        OneShotTimer mFileTransferWaitTimer;
        OneShotTimer mPendingUpdateEventLogWaitTimer;

        const int RETRY_PENDING_DATA_CHECK_INTERVAL_MILLISECONDS = 15000;
        OneShotTimer mPendingDataCheckWaitTimer;

        /// <summary>
        /// Result of the previous connection attempt, handed back to TryServiceOp on the next
        /// attempt; reset to Success on each log rollover.
        /// </summary>
        ConditionCodes mLastConnectionAttemptResultCode = ConditionCodes.Success;

        /// <summary>
        /// Current failure per location; an entry exists only while the last condition reported for
        /// that location is not Success.
        /// </summary>
        readonly Dictionary<ConditionLocations, ConditionInfo> mCommunicationErrors = new Dictionary<ConditionLocations, ConditionInfo>();
        /// <summary>
        /// Null until the first UpdateCommunicationError call, so that call always writes the
        /// CommunicationError status, whichever way it goes.
        /// </summary>
        bool? mCommunicationErrorIsActive = default(bool?);
        readonly object mCommErrorLockObject = new object();
        /// <summary>
        /// Non-null while a diagnostics view is listening; its presence turns on the extra
        /// time-sync and ping tests in ConnectToService and is passed to each monitor's Start and
        /// Finish.
        /// </summary>
        Action<DiagnosticTestMonitor> mDiagnosticsCallback = null;
        ToolStatuses mDiagnosticsTargetStatus = ToolStatuses.Locked;

        readonly IDeviceServiceConnector mServiceConnector;
        readonly IServiceTimeSyncer mServiceTimeSyncer;

        private AutomationEngine mAutomationEngine;
        /// <summary>
        /// Monitor of the diagnostic step now running; replaced by each StartDiagnostics call and
        /// cleared after each connection attempt.
        /// </summary>
        DiagnosticTestMonitor mCurrentDiagnosticsMonitor;

        public WcfServiceInfo ServiceInfo { get; private set; }

        /// <summary>
        /// If the serial number or parameters are unusable the object stays idle: no channel
        /// factory, no subscriptions, no thread, and the timers and automation engine stay null.
        /// </summary>
        public DeviceServiceConnectionManager(
            string serialNumber,
            ServiceConnectionParameters serviceConnectionParams,
            IDeviceInfoBase info,
            IDeviceServiceConnector serviceConnector,
            IServiceTimeSyncer timeSyncer = null,
            bool immediateConnect = true)
        {
            mInfo = info;
            mSerialNumber = serialNumber;
            mServiceConnector = serviceConnector;
            mServiceTimeSyncer = timeSyncer;

            // Runs before the parameter check, so even an idle instance writes the Locked status.
            IsConnected = false;

            if (string.IsNullOrWhiteSpace(serialNumber) || !serviceConnectionParams.IsValid())
            {
                Log.Write("Parameters do not support service connection, going idle");
                return;
            }
            mServiceConnectionParams = serviceConnectionParams;

            // Communication errors reported through the callback handler go into the same
            // UpdateCommunicationError bookkeeping as the flush paths.
            mCallbackHandler = new ServiceCallbacks(
                mInfo,
                serialNumber,
                new Action<ConditionLocations, ConditionInfo>(
                    (cLoc, cInfo) => UpdateCommunicationError(cLoc, cInfo)));

            // These handlers run on background threads and only adjust flags and pulse the worker.
            mInfo.EventManager.GetEvent<ServiceConnectionPulseEvent>().Subscribe(
                OnServicePulseRequest, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<EventUpdateEvent>().Subscribe(
                OnEventUpdate, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<FileTransferRequestUpdateEvent>().Subscribe(
                OnFileRequestUpdate, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>().Subscribe(
                OnServiceDiagnosticsRequested, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Subscribe(
                OnServicePendingUpdatePauseRequest, ThreadOption.BackgroundThread, true);

            // The device channel factory is built once here; every later connect attempt creates a
            // fresh channel from it.
            mChannelFactory = serviceConnector.MakeDeviceChannelFactory(serviceConnectionParams, mCallbackHandler);
            mRetryTimer = new OneShotTimer(OnRetryTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);

            // The back-off timers get a 30000 ms construction interval but are only ever started
            // through the Start(ms) overload with a random delay.
            mFileTransferWaitTimer = new OneShotTimer(OnFileTransferConditionWaitTimeoutExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);
            mPendingUpdateEventLogWaitTimer = new OneShotTimer(OnPendingUpdateEventLogWaitTimerExpired, RETRY_CONNECT_INTERVAL_MILLISECONDS);
            mPendingDataCheckWaitTimer = new OneShotTimer(OnPendingDataCheckWaitTimerExpired, RETRY_PENDING_DATA_CHECK_INTERVAL_MILLISECONDS);

            // Only auto mode gets the automation engine, the background thread, the log-rollover
            // hook and the faulted-event subscription.
            mAutoConnectionMode = immediateConnect;
            if (immediateConnect)
            {
                mAutomationEngine = new AutomationEngine(info);
                Log.Write("Starting backgroundprocess to connect to service");
                // IsBackground lets the process end without waiting for this loop.
                Thread bgTask = new Thread(BackgroundProcess)
                {
                    IsBackground = true,
                    Name = "ServiceConnectionBackgroundThread",
                };
                bgTask.Start();

                Log.LogRolloverEvent += OnLogRolloverEvent;
                mInfo.EventManager.GetEvent<ServiceConnectionFaultedEvent>().Subscribe(
                    OnServiceConnectionFaultedEvent, ThreadOption.BackgroundThread, true);
            }
            else
            {
                Log.Write("Immediate connect was NOT requested");
            }
        }

        private void OnServicePendingUpdatePauseRequest(bool isPaused)
        {
            Log.Write(Log.Type.Information, $"Setting PendingUpdatePauseRequest to {isPaused}");
            mPendingUpdatePauseRequested = isPaused;
        }

        private void OnLogRolloverEvent()
        {
            mLastConnectionAttemptResultCode = ConditionCodes.Success;
        }

        /// <summary>
        /// mCancel is set first so that the final pulse makes the background loop exit, closing the
        /// channel if it is still connected. Timers are disposed and nulled so the null-conditional
        /// calls in the setter and the loop become no-ops.
        /// </summary>
        public void Dispose()
        {
            mCancel = true;
            Log.LogRolloverEvent -= OnLogRolloverEvent;

            mAutomationEngine?.Dispose();
            mAutomationEngine = null;

            if (mRetryTimer != null)
            {
                mRetryTimer.Dispose();
                mRetryTimer = null;
            }

            if (mFileTransferWaitTimer != null)
            {
                mFileTransferWaitTimer.Dispose();
                mFileTransferWaitTimer = null;
            }

            if (mPendingUpdateEventLogWaitTimer != null)
            {
                mPendingUpdateEventLogWaitTimer.Dispose();
                mPendingUpdateEventLogWaitTimer = null;
            }

            if (mPendingDataCheckWaitTimer != null)
            {
                mPendingDataCheckWaitTimer.Dispose();
                mPendingDataCheckWaitTimer = null;
            }

            if (mInfo != null)
            {
                mInfo.EventManager.GetEvent<EventUpdateEvent>().Unsubscribe(OnEventUpdate);
                mInfo.EventManager.GetEvent<FileTransferRequestUpdateEvent>().Unsubscribe(OnFileRequestUpdate);
                mInfo.EventManager.GetEvent<ServiceConnectionPulseEvent>().Unsubscribe(OnServicePulseRequest);
                mInfo.EventManager.GetEvent<ServiceConnectionFaultedEvent>().Unsubscribe(OnServiceConnectionFaultedEvent);
                mInfo.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>().Unsubscribe(OnServiceDiagnosticsRequested);
                mInfo.EventManager.GetEvent<ServicePendingUpdatePauseRequestEvent>().Unsubscribe(OnServicePendingUpdatePauseRequest);
            }
            mCallbackHandler = null;

            KickBackgroundProcess();
        }

        /// <summary>
        /// Only wakes the background loop; whether it connects depends on IsConnected at that
        /// moment, and without the background thread nothing happens.
        /// </summary>
        public void TryConnect()
        {
            KickBackgroundProcess();
        }

        /// <summary>
        /// Creates and hooks a channel when none exists yet, but does not Connect it or change
        /// IsConnected; returns null with an error log when the constructor went idle.
        /// </summary>
        public IDeviceService GetServiceInterface()
        {
            if (DeviceService == null)
            {
                if (mChannelFactory != null)
                {
                    DeviceService = mChannelFactory.CreateChannel();
                    ((ICommunicationObject)DeviceService).Closed += OnChannelClosed;
                    ((ICommunicationObject)DeviceService).Faulted += OnChannelClosed;
                }
                else
                {
                    Log.Write(Log.Type.Error, "Channel factory does not exist");
                }
            }
            return DeviceService;
        }

        /// <summary>
        /// Wakes the loop only while still disconnected and not shutting down.
        /// </summary>
        private void OnRetryTimeoutExpired()
        {
            if (IsConnected == false && mCancel == false)
            {
                KickBackgroundProcess();
            }
        }

        /// <summary>
        /// Ends the file-transfer back-off; the loop is woken only when connected, since a
        /// disconnected pass does not flush anyway.
        /// </summary>
        private void OnFileTransferConditionWaitTimeoutExpired()
        {
            mFileTransferConditionWaitActive = false;
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        private void OnPendingUpdateEventLogWaitTimerExpired()
        {
            mPendingUpdateEventLogConditionWaitActive = false;
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        /// <summary>
        /// Started when IsAnyDataPending throws, so the pending-data check runs again after 15000
        /// ms even without another event.
        /// </summary>
        private void OnPendingDataCheckWaitTimerExpired()
        {
            if (mCancel == false)
            {
                KickBackgroundProcess();
            }
        }

        /// <summary>
        /// Handlers are removed before Close so closing this channel does not fire OnChannelClosed
        /// and BreakConnection. It uses DeviceService as it stands, so a channel must already have
        /// been created.
        /// </summary>
        private void CloseChannel()
        {
            Log.Write("Channel closing ...");

            var tmpChannel = (ICommunicationObject)DeviceService;

            tmpChannel.Faulted -= OnChannelClosed;
            tmpChannel.Closed -= OnChannelClosed;
            tmpChannel.Close();
            Log.Write("Channel closed");
        }

        /// <summary>
        /// Each pass runs automation event-log processing, connects if needed and does the
        /// post-connect downloads, flushes queued data while connected, arms the retry timer when
        /// still disconnected, and sleeps only if nothing actionable remains. mCancel is checked at
        /// the top of each pass, so work already in progress finishes first.
        /// </summary>
        private void BackgroundProcess()
        {
            while (true)
            {
                if (mCancel)
                {
                    Log.Write("Service connection background process exiting");
                    try
                    {
                        // Only a live connection is closed; a failure while closing is logged and
                        // the thread still exits.
                        if (IsConnected)
                        {
                            CloseChannel();
                        }
                        else
                        {
                            Log.Write("Channel not connected");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                    }

                    return;
                }
                // Runs every pass, connected or not, before any connection work.
                mAutomationEngine?.ProcessPendingEventLogs();

                if (!IsConnected)
                {
                    ConnectToServiceWrapConditions();
                    // The downloads run only right after a successful connect, so a failed
                    // download waits for the next reconnection.
                    if (IsConnected)
                    {
                        PostConnectionDownloadWrapConditions();
                    }
                }

                if (IsConnected)
                {
                    FlushDataToService();
                }

                // Also covers a connection lost during the flush.
                if (!IsConnected)
                {
                    mRetryTimer?.Start();
                }

                lock (mLockObject)
                {
                    DeviceDataToServicePendingValues dataPending;

                    // The check uses its own database connection under the lock. If it fails,
                    // treating the state as None lets the loop sleep, and the 15000 ms timer wakes
                    // it to check again.
                    try
                    {
                        dataPending = IsAnyDataPending();
                    }
                    catch (Exception e)
                    {
                        Log.Write(Log.Type.Error, $"Failed {nameof(IsAnyDataPending)}: {e}");
                        dataPending = DeviceDataToServicePendingValues.None;
                        mPendingDataCheckWaitTimer?.Start();
                    }

                    // Sleeps only when not cancelled, no automation work is pending (or no
                    // automations exist), and either nothing can be sent (disconnected or nothing
                    // pending) or every pending category is on back-off. Example: connected with
                    // FileTransferPending set and mFileTransferConditionWaitActive false, the last
                    // clause is false, so another pass runs at once. With automations present and
                    // AutomationPending set it never waits, even while disconnected.
                    if (
                          (mCancel == false) &&
                          ((!(mAutomationEngine?.AutomationsPresent ?? false))
                               || !(dataPending.HasFlag(DeviceDataToServicePendingValues.AutomationPending))
                          ) &&
                          (
                              (!IsConnected || dataPending == DeviceDataToServicePendingValues.None) ||
                              ((mFileTransferConditionWaitActive ||
                                !dataPending.HasFlag(DeviceDataToServicePendingValues.FileTransferPending)) &&
                               (mPendingUpdateEventLogConditionWaitActive ||
                                !dataPending.HasFlag(DeviceDataToServicePendingValues.PendingUpdatesAndLogsPending)))
                          )
                    )
                    {
                        Monitor.Wait(mLockObject);
                    }
                }
            }
        }

        /// <summary>
        /// Forces a fresh license from the service and announces it only when one came back, then
        /// downloads the device keys; either failure is logged and leaves the flag set.
        /// </summary>
        private void PostConnectionDownloadWrapConditions()
        {
            if (mPostConnectionDownloadPending)
            {
                try
                {
                    var newLicense = new LicenseGetter(mInfo, mInfo.GuiType).ForceGetFromService();
                    if (newLicense != null)
                    {
                        mInfo.EventManager.GetEvent<LicenseRefreshedEvent>().Publish(null);
                    }

                    DeviceKeyGetter.DownloadFromService(mInfo);
                    mPostConnectionDownloadPending = false;
                }
                catch (ToolControlException tce)
                {
                    Log.Write(tce);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }
        }

        /// <summary>
        /// Returns flag bits for each kind of queued outgoing data, read through a connection that
        /// is disposed on return.
        /// </summary>
        private DeviceDataToServicePendingValues IsAnyDataPending()
        {
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                return new EventLogDb(dbConnection).IsAnyServiceUpdates();
            }
        }

        DiagnosticTestMonitor GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests test, string details)
        {
            return ServiceConnectDiagnosticsVM.TestMonitorFactory(
                        test,
                        ConditionLocations.ServiceConnection,
                        details);
        }

        /// <summary>
        /// Replaces the current monitor, starts it with a flag telling whether a listener exists,
        /// and hands it to that listener; it is returned so callers can pass it straight into the
        /// test routines.
        /// </summary>
        DiagnosticTestMonitor StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests test, string details = null)
        {
            mCurrentDiagnosticsMonitor = GenerateMonitor(test, details);
            mCurrentDiagnosticsMonitor.Start(mDiagnosticsCallback != null);
            mDiagnosticsCallback?.Invoke(mCurrentDiagnosticsMonitor);
            return mCurrentDiagnosticsMonitor;
        }

        /// <summary>
        /// Finishes whichever monitor is current; after ConnectToServiceWrapConditions clears it,
        /// this does nothing.
        /// </summary>
        void FinishDiagnostics(ConditionCodes result)
        {
            mCurrentDiagnosticsMonitor?.Finish(result, null, mDiagnosticsCallback != null);
        }

        /// <summary>
        /// Throws on any failure; ConnectToServiceWrapConditions turns the exception into a
        /// condition code. The old channel's handlers are detached before a new channel replaces
        /// it, so a late Closed or Faulted from the abandoned channel cannot break the new
        /// connection.
        /// </summary>
        private void ConnectToService()
        {
            if (!IsConnected)
            {
                if (DeviceService != null)
                {
                    ((ICommunicationObject)DeviceService).Closed -= OnChannelClosed;
                    ((ICommunicationObject)DeviceService).Faulted -= OnChannelClosed;
                }

                StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.ChannelCreate);

                mCurrentDiagnosticsMonitor.UpdateDetails(mServiceConnectionParams.DisplayDetails);
                DeviceService = mChannelFactory.CreateChannel();

                ((ICommunicationObject)DeviceService).Closed += OnChannelClosed;
                ((ICommunicationObject)DeviceService).Faulted += OnChannelClosed;

                FinishDiagnostics(ConditionCodes.Success);

                // The time-sync and ping tests run only while diagnostics are watched. A failed
                // TCP ping still runs a plain ping for information and starts a ServiceConnect
                // monitor, so the wrapper's FinishDiagnostics call lands on that step, then throws
                // with the TCP ping's own result code.
                if (mDiagnosticsCallback != null)
                {
                    if (mServiceTimeSyncer != null)
                    {
                        StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.TimeSync);

                        mServiceTimeSyncer.UpdateTimeSyncStatus(
                            mServiceConnectionParams.ComputerName,
                            mCurrentDiagnosticsMonitor);
                    }

                    if (!ServiceConnectionDiagnostics.TcpPingTest(
                        mServiceConnectionParams.ComputerName,
                        mServiceConnectionParams.Port,
                        StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.TcpPing)))
                    {
                        //original result code
                        ConditionCodes orgResult = mCurrentDiagnosticsMonitor.Result.Condition;

                        ServiceConnectionDiagnostics.PingTest(
                            mServiceConnectionParams.ComputerName,
                            StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.Ping));

                        StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.ServiceConnect);

                        throw new ToolControlException(
                            new ConditionInfo(orgResult, ConditionLocations.ServiceConnection));
                    }
                }

                StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.ServiceConnect);

                WcfBasicConnectionInfo info = null;

                // The device's own version string goes with the serial number; the reply's
                // SoftwareVersion decides below between token login and a software download.
                info = DeviceService.Connect(mSerialNumber, "9.18.1.0403");

                try
                {
                    // Token login happens only when the versions match. An ExpiredToken condition
                    // triggers one refresh: a new JWT is requested, saved to the parameters table
                    // and to memory, authenticated, and TokenConnect is tried once more; a null
                    // JWT or any other condition rethrows.
                    if (info.SoftwareVersion == "9.18.1.0403")
                    {
                        try
                        {
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                            () => DeviceService.TokenConnect(mInfo.DeviceParameters.DeviceTokenString, mSerialNumber, "9.18.1.0403"));
                        }
                        catch (ToolControlException tce)
                        {
                            if (tce.Condition.Condition == ConditionCodes.ExpiredToken)
                            {                              
                                var jwt = DeviceService.JwtTokenRequest(mSerialNumber, -1, null, null);
                                if (jwt != null)
                                {
                                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                                    {
                                        dbConnection.Open();
                                        new DeviceParametersDb(dbConnection).UpdateSingleParameter(ParameterNamesDevice.DeviceTokenString, jwt);
                                    }
                                    mInfo.DeviceParameters.DeviceTokenString = jwt;
                                    DeviceService.JwtTokenAuthenticate(jwt);
                                    info = DeviceService.TokenConnect(jwt, mSerialNumber, "9.18.1.0403");
                                }
                                else
                                {
                                    throw;
                                }

                            }
                            else
                            {
                                throw;
                            }
                        }

                    }

                    FinishDiagnostics(ConditionCodes.Success);

                    // Built on every attempt that gets this far, before the version branch, from
                    // the streaming port in the latest reply, so the software download below can
                    // stream through it.
                    mStreamChannelFactory = mServiceConnector.MakeStreamChannelFactory(mServiceConnectionParams, info.StreamingPort);

                    // A version mismatch never sets IsConnected; HandleSoftwareMismatch sets
                    // mCancel after downloading, so the loop then exits.
                    if (info.SoftwareVersion != "9.18.1.0403")
                    {
                        StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.SoftwareDownload);
                        if (!info.SoftwareVersion.Equals(mSoftwareUpdatePending))
                        {
                            HandleSoftwareMismatch(info.SoftwareVersion);
                            mCurrentDiagnosticsMonitor.UpdateDetails(GUIStrings.Downloading + " " + GUIStrings.Complete);
                        }
                        else
                        {
                            mCurrentDiagnosticsMonitor.UpdateDetails(GUIStrings.Restart + " " + GUIStrings.Pending);
                        }
                        FinishDiagnostics(ConditionCodes.Success);
                    }
                    else
                    {
                        // Matching versions clear any earlier pending-update notice with a null
                        // publish.
                        if (!string.IsNullOrEmpty(mSoftwareUpdatePending))
                        {
                            mSoftwareUpdatePending = null;
                            mInfo.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Publish(null);
                        }

                        Log.Write("Requesting stream token");
                        mInfo.StreamToken = DeviceService.StreamTokenRequest();

                        Log.Write("Requesting service info");
                        ServiceInfo = DeviceService.GetServiceInfo();

                        // IsConnected is set last, after the stream token and service info are
                        // stored, so its setter's side effects and the loop see a fully prepared
                        // connection.
                        mPostConnectionDownloadPending = true;
                        
                        IsConnected = true;
                        Log.Write("Connected to Service");
                    }
                }
                catch (Exception)
                {
                    // The half-set-up channel is closed and the original exception rethrown; a
                    // failure while closing is ignored.
                    try 
                    { 
                        CloseChannel(); 
                    }
                    catch (Exception)
                    { 
                        //do nothing, caller will handle that exception
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps one attempt in a TestStartSentinel monitor spanning all its steps. TryServiceOp
        /// receives the previous result code and throwIfNoInterface false, and its Condition
        /// becomes the new mLastConnectionAttemptResultCode.
        /// </summary>
        private void ConnectToServiceWrapConditions()
        {
            DiagnosticTestMonitor allTests =
                StartDiagnostics(ServiceConnectDiagnosticsVM.DiagnosticTests.TestStartSentinel);

            ToolControlValidationException validationException;
            mLastConnectionAttemptResultCode = mInfo.ServiceWrapper.TryServiceOp(
                ConditionLocations.ServiceConnection,
                ConnectToService,
                out validationException,
                mLastConnectionAttemptResultCode, throwIfNoInterface: false).Condition;

            // On failure the step that was running when the exception left is finished with the
            // failure code before the sentinel is; the current monitor is then cleared so a later
            // FinishDiagnostics has nothing to finish.
            if(mLastConnectionAttemptResultCode != ConditionCodes.Success)
            {
                FinishDiagnostics(mLastConnectionAttemptResultCode);
            }
            allTests.Finish(mLastConnectionAttemptResultCode, null, mDiagnosticsCallback != null);

            mCurrentDiagnosticsMonitor = null;

            // ToolDeactivated stops the loop and asks the application to shut down.
            if (mLastConnectionAttemptResultCode == ConditionCodes.ToolDeactivated)
            {
                Log.Write(Log.Type.Information, "Service connection attempt notified device of deactivation. Requesting shutdown.");

                mCancel = true;
                mInfo.EventManager.GetEvent<ShutdownRequestEvent>().Publish(
                    new ShutdownRequestInfo(ShutdownTypes.Deactivated, nameof(ConnectToServiceWrapConditions)));
            }
            else if (!mInitialConnectionAttemptMade && mLastConnectionAttemptResultCode != ConditionCodes.Success)
            {
                // Only the first failed attempt assigns IsConnected; in auto mode this publishes
                // the disconnected status once even though the value was already false.
                mInitialConnectionAttemptMade = true;
                IsConnected = false;
            }
        }

        /// <summary>
        /// A non-null, non-Success compatibility result aborts with that condition before anything
        /// is downloaded. Otherwise the update file is streamed through StreamService with the
        /// stored stream token, and only after it completes are mCancel, mSoftwareUpdatePending and
        /// the pending-update event set.
        /// </summary>
        private void HandleSoftwareMismatch(string newSoftwareVersion)
        {
            var vcheck = UpdateFileGetter.CheckForUpdateCompatibility("9.18.1.0403", newSoftwareVersion, mInfo);

            if (vcheck != null && vcheck.Condition != ConditionCodes.Success)
            {
                throw new ToolControlException(vcheck);
            } 

            Log.Write("Downloading software update for version " + newSoftwareVersion);
            new UpdateFileGetter(mInfo.ApplicationType.GetUpdateFileType(), new StreamingInfoBasic(StreamService, mInfo.StreamToken)).Execute();
            Log.Write("Software update download complete, publishing pending update event");
            mCancel = true;
            mSoftwareUpdatePending = newSoftwareVersion;
            mInfo.EventManager.GetEvent<SoftwareUpdatePendingEvent>().Publish(newSoftwareVersion);
        }

        /// <summary>
        /// A new file request cancels the file-transfer back-off so it is tried on the next pass.
        /// </summary>
        private void OnFileRequestUpdate(object[] obj)
        {
            mFileTransferConditionWaitActive = false;
            OnEventUpdate(obj);
        }

        private void OnEventUpdate(object[] obj)
        {
            if (IsConnected)
            {
                KickBackgroundProcess();
            }
        }

        /// <summary>
        /// bypassTimer clears both back-offs and wakes the loop even while disconnected, which then
        /// makes an immediate connection attempt.
        /// </summary>
        private void OnServicePulseRequest(bool bypassTimer)
        {
            if (bypassTimer)
            {
                mFileTransferConditionWaitActive = false;
                mPendingUpdateEventLogConditionWaitActive = false;
            }

            if (IsConnected || bypassTimer)
            {
                KickBackgroundProcess();
            }
        }

        /// <summary>
        /// One database connection serves the whole flush. Each round sends all pending updates and
        /// event logs, then at most one file transfer, and rounds repeat while a transfer was
        /// processed. FlushFileTransferWrapConditions also returns true after a failure, but it has
        /// set the back-off flag then, so the next round's call returns false and the loop ends.
        /// </summary>
        private void FlushDataToService()
        {
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConnection.Open();
                Boolean sentFileTransfer = true;
                while (sentFileTransfer && (mCancel == false))
                {
                    FlushUpdatesAndEventLogsWrapConditions(dbConnection);
                    if (IsConnected)
                    {
                        sentFileTransfer = FlushFileTransferWrapConditions(dbConnection);
                    }
                    else
                    {
                        sentFileTransfer = false;
                    }
                }
            }
        }

        #region Flush updates
        /// <summary>
        /// Repeats until no pending update is left or shutdown starts, and reports whether any
        /// processed update needed an id remap, which makes the caller discard its already-read
        /// event batch.
        /// </summary>
        private void FlushPendingUpdates(DbConnection dbConnection, out bool eventLogRefreshRequired)
        {
            eventLogRefreshRequired = false;
            bool idRemapCall = false;
            while (mCancel == false && FlushTopPriorityPendingUpdate(dbConnection, out idRemapCall))
            {
                eventLogRefreshRequired |= idRemapCall;
            }
        }

        /// <summary>
        /// Handles the single highest-priority pending update and returns true, or returns false
        /// when the table is empty. Most branches delete the row only after the service call
        /// succeeds; every exception is logged with the update's details and rethrown, so the row
        /// stays for a later pass.
        /// </summary>
        private bool FlushTopPriorityPendingUpdate(DbConnection dbConnection, out bool idRemapRequired)
        {
            idRemapRequired = false;
            PendingUpdateDb pendingUpdateDb = new PendingUpdateDb(dbConnection);
            WcfPendingUpdate priorityPendingUpdate = pendingUpdateDb.GetTopPriority();

            if (priorityPendingUpdate != null)
            {
                // While paused the row is left untouched and true is returned, so
                // FlushPendingUpdates calls again after each one-second sleep.
                if (mPendingUpdatePauseRequested)
                {
                    Thread.Sleep(1000);
                    return true;
                }
                try
                {
                    int drawerNumber;

                    switch (priorityPendingUpdate.UpdateType)
                    {
                        case PendingUpdateTypes.Tool:
                            CompartmentPendingUpdateHandler.Execute(dbConnection, pendingUpdateDb, DeviceService);
                            break;

                        // Rows with a ToolId of 100000 or more are logged and dropped, as are rows
                        // whose default tool no longer exists. A default whose MasterIdDefault is
                        // below 100000 triggers a full part-number sync with the service;
                        // otherwise the highest-id default sharing part number and issue behavior
                        // is chosen, and this default is remapped onto it in a transaction.
                        case PendingUpdateTypes.DefaultToolAdd:
                            if (priorityPendingUpdate.ToolId >= 100000)
                            {
                                Log.Write(Log.Type.Error, "Invalid pending update, devices cannot modify non-local default tools.  Deleting: " + priorityPendingUpdate.LogInfo());
                                pendingUpdateDb.Delete(priorityPendingUpdate);
                                break;
                            }

                            var defaultToolGetter = new WcfDefaultToolGetter(dbConnection);
                            var defaultTool = defaultToolGetter.GetByPrimaryKey(priorityPendingUpdate.UpdateId);
                            if (defaultTool == null)
                            {
                                pendingUpdateDb.Delete(priorityPendingUpdate);
                                break;
                            }
                            else if (defaultTool.MasterIdDefault < 100000)
                            {
                                var affectedMasterIds = new DevicePartNumberSyncer().SyncWithService(
                                    DeviceService,
                                    mInfo.DbConnectionString,
                                    mInfo.DeviceLocation.Id,
                                    mInfo.UserDefinedFieldCache);

                                mInfo.EventManager.GetEvent<MasterToolUpdateEvent>().Publish(new ValueTuple<List<int>, List<int>>(affectedMasterIds, null));
                            }
                            else
                            {
                                var allMatchingDefaultTools = defaultToolGetter.FilterByPartNumberAndIssueBehavior(defaultTool.PartNumber, defaultTool.IssueBehavior);
                                // Example: matching defaults with ids 4 and 9. If this default is
                                // 9, the service's AddDefaultTool reply is used; if it is 4, the
                                // local default 9 is used.
                                var maxExistingDefaultId = allMatchingDefaultTools.Max(e => e.Id);
                                WcfDefaultTool correctDefault = null;

                                if (maxExistingDefaultId == defaultTool.Id)
                                {
                                    //Device has the highest default ID, get the device to use the service's default Id.
                                    correctDefault = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                        () => DeviceService.AddDefaultTool(defaultTool));
                                }
                                else
                                {
                                    correctDefault = allMatchingDefaultTools.First(e => e.Id == maxExistingDefaultId);
                                }

                                using (var ts = new TransactionScope())
                                {
                                    dbConnection.EnlistTransaction(Transaction.Current);

                                    new DevicePartNumberSyncDb(dbConnection, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache)
                                        .RemapDefaultTool(defaultTool.Id, correctDefault);

                                    ts.Complete();
                                }
                                pendingUpdateDb.Delete(priorityPendingUpdate);
                            }
                            break;

                        // All these types are batched per tool by HandleToolPendingUpdate, which
                        // deletes the rows it sends, so one row here may carry several updates of
                        // the same tool.
                        case PendingUpdateTypes.ToolChange:
                        case PendingUpdateTypes.IssuedTool:
                        case PendingUpdateTypes.ToolStatus:
                        case PendingUpdateTypes.Quantity:
                        case PendingUpdateTypes.ToolMaintenance:
                        case PendingUpdateTypes.AssignToTool:
                        case PendingUpdateTypes.Pocket:
                        case PendingUpdateTypes.ToolKit:
                            HandleToolPendingUpdate(priorityPendingUpdate.ToolId, pendingUpdateDb, dbConnection, out idRemapRequired);
                            break;

                        // A still-present tool is marked deactivated locally through ToolUpdater
                        // with employee id -1, then the service is told the responsibility update
                        // is complete; the row is deleted even when the tool was already gone.
                        case PendingUpdateTypes.ToolDelete:
                            var deletedTool = new WcfToolGetter(dbConnection).GetByPrimaryKey(priorityPendingUpdate.ToolId);
                            if (deletedTool != null)
                            {
                                deletedTool.Deactivated = true;
                                var deletedToolUpdate = new WcfToolUpdate
                                {
                                    ToolID = priorityPendingUpdate.ToolId,
                                    Tool = deletedTool
                                };
                                new ToolUpdater(deletedToolUpdate, mInfo.UserDefinedFieldCache, false)
                                    .ManageUpdate(new LogInfo(dbConnection, -1, DateTime.UtcNow));
                            }

                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.ToolResponsibilityUpdateComplete(priorityPendingUpdate.ToolId));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // UpdateId carries the employee and ToolId the requested root tool. The
                        // fetch recurses over kit children that have a ChildId and adds each child
                        // before its parent: root 7 with child 8, whose child is 9, yields [9, 8,
                        // 7].
                        case PendingUpdateTypes.ToolResponsibility:
                            int employeeId = priorityPendingUpdate.UpdateId;

                            var requestedTools = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                            {
                                var tools = new List<WcfToolUpdate>();

                                void AddToolUpdateWithKitTools(int updateToolId)
                                {
                                    WcfToolUpdate toolUpdate = DeviceService.GetToolUpdate(updateToolId);
                                    if (toolUpdate.KitTools != null)
                                    {
                                        foreach (var kitTool in toolUpdate.KitTools.Where(kt => kt.ChildId.HasValue))
                                        {
                                            AddToolUpdateWithKitTools(kitTool.ChildId.Value);
                                        }
                                    }
                                    tools.Add(toolUpdate);
                                }

                                AddToolUpdateWithKitTools(priorityPendingUpdate.ToolId);
                                return tools;
                            });

                            var logInfo = new LogInfo(
                                                dbConnection,
                                                employeeId,
                                                DateTime.UtcNow
                                                );

                            var eventLogs = ToolResponsibilityRequester.LogChanges(
                                                logInfo,
                                                requestedTools.Select(t => t.Tool).ToList(),
                                                new WcfToolResponsibilityUpdate(requestedTools.Select(t => t.ToolID).ToList(), priorityPendingUpdate.LocationId, true)
                                                );

                            // Every fetched tool is moved to this device and the update's
                            // location, and each kit relationship's TopParentId is set to its
                            // ParentId; RefreshAllTopParentIds recomputes them after the local
                            // save.
                            requestedTools.ForEach(t =>
                            {
                                t.Tool.DeviceLocationID = mInfo.DeviceLocation.Id;
                                t.Tool.HomeLocationID = priorityPendingUpdate.LocationId;

                                if (t.KitTools != null)
                                {
                                    foreach (var childRelationship in t.KitTools)
                                    {
                                        childRelationship.TopParentId = childRelationship.ParentId;
                                    }
                                }
                            });

                            try
                            {
                                // The service gets copies carrying only ToolID and Tool, so kit
                                // relationships and other update fields are not sent. Local tool
                                // changes, event logs and the row deletion commit together only
                                // after both service calls succeed, and GUI events follow the
                                // commit.
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () =>
                                    {
                                        DeviceService.UpdateTools(
                                            requestedTools
                                                .Select(t => new WcfToolUpdate { ToolID = t.ToolID, Tool = t.Tool })
                                                .ToList());
                                        DeviceService.ToolResponsibilityUpdateComplete(priorityPendingUpdate.ToolId);
                                    });

                                using (var ts = new TransactionScope())
                                {
                                    dbConnection.EnlistTransaction(Transaction.Current);

                                    requestedTools.ForEach(
                                        t => 
                                        {
                                            var toolUpdater = 
                                                new ToolUpdater(t, mInfo.UserDefinedFieldCache, false);
                                            toolUpdater.ManageUpdate(logInfo);
                                        });
                                    new ToolsParentChildDb(dbConnection).RefreshAllTopParentIds();
                                    new EventLogDb(logInfo.DbConnection).AddEventLogs(eventLogs);
                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                    ts.Complete();
                                }

                                requestedTools.ForEach(t => ToolGuiUpdater.FireEvents(this.mInfo.EventManager, t));

                                mInfo.EventManager.GetEvent<EventUpdateEvent>().Publish(eventLogs.ToArray());
                            }
                            catch (ToolControlValidationException validationExcep)
                            {
                                // A duplicate serial number error drops the row after logging; any
                                // other validation error is rethrown and the row stays.
                                if (validationExcep.ValidationErrors.Any(
                                    e => e.Type == ValidationErrorTypes.Duplicate && e.Field == FieldTypes.SerialNumber))
                                {
                                    Log.Write(validationExcep);
                                    pendingUpdateDb.Delete(priorityPendingUpdate);
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            break;

                        // Sends this device's stored record with LastConnect set to now and the
                        // running version; the row is deleted whether or not a record was found.
                        case PendingUpdateTypes.DeviceKeyStatus:
                            var deviceInfo = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mInfo.Device?.SerialNumber ?? "z");
                            if (deviceInfo != null)
                            {
                                deviceInfo.LastConnect = DateTime.UtcNow;
                                deviceInfo.SoftwareVersion = "9.18.1.0403";
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.DeviceUpdate(new WcfDeviceUpdate { Device = deviceInfo }));
                            }

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;


                        // Here UpdateId is the drawer number and ToolId the responsible employee.
                        // Drawer numbers above 14 are only logged, and the row is deleted in every
                        // path that does not throw. The pocket remap commits inside the service
                        // wrapper right after the sync reply, and cached pocket data for the
                        // drawer is invalidated afterwards.
                        case PendingUpdateTypes.DrawerAdd:
                            drawerNumber = priorityPendingUpdate.UpdateId;
                            if (drawerNumber > 14)
                            {
                                Log.Write(Log.Type.Error, "Invalid pending update, drawer number exceeds max value.  Deleting: " + priorityPendingUpdate.LogInfo());
                            }
                            else
                            {
                                int responsibleEmployeeId = priorityPendingUpdate.ToolId;
                                DeviceToolSyncDb deviceToolSyncDb = new DeviceToolSyncDb(dbConnection, responsibleEmployeeId, mInfo.UserDefinedFieldCache);

                                var devicePocketSyncInfo = deviceToolSyncDb.GetDrawerSyncInfoForService(drawerNumber, mInfo.DeviceLocation.Id);

                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () =>
                                    {
                                        Log.Write($"About to sync drawer {drawerNumber} to service, employeeId {responsibleEmployeeId}");
                                        Log.Write($"Syncing {devicePocketSyncInfo.PocketInfo.Count} pockets with {devicePocketSyncInfo.PalletInfo?.Count ?? 0} pallet relationships to service");

                                        var responsePocketDataList =
                                            DeviceService.SyncDeviceDrawer(devicePocketSyncInfo, responsibleEmployeeId);

                                        Log.Write("Service returned drawer sync data, processing...");
                                        using (var tranScope = new TransactionScope())
                                        {
                                            dbConnection.EnlistTransaction(Transaction.Current);

                                            new DeviceToolSyncDb(dbConnection, responsibleEmployeeId, mInfo.UserDefinedFieldCache)
                                                .RemapDevicePockets(responsePocketDataList);

                                            tranScope.Complete();
                                        }

                                        mInfo.EventManager.GetEvent<InvalidateCachedPocketsForDrawerDataEvent>().Publish(drawerNumber);
                                        Log.Write("Done syncing drawer to service");
                                    });
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // Collects every device parameter marked as backed up and sends them in
                        // one call.
                        case PendingUpdateTypes.DeviceParameterBackup:
                            Database.Update.DeviceParametersDb parameterDb = new DeviceParametersDb(dbConnection);
                            List<WcfParameter> backedUpParameters = Enum.GetValues(typeof(ParameterNamesDevice))
                                .Cast<ParameterNamesDevice>()
                                .Where(pn => pn.IsBackedUp())
                                .Select(pn => parameterDb.Get(pn)).ToList();

                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.BackupDeviceParameters(backedUpParameters));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // This and the next two cases share a shape: load one local record by
                        // UpdateId, send it if it exists, and delete the row either way.
                        case PendingUpdateTypes.PocketUpdate:
                            var pocket = new WcfPocketGetter(dbConnection).GetByPrimaryKey(priorityPendingUpdate.UpdateId);
                            if (pocket != null)
                            {
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.UpdatePocket(pocket));
                            }

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        case PendingUpdateTypes.DrawerDataUpdate:
                            var drawerData = new DrawerDataDb(dbConnection).GetByDrawerNumber(priorityPendingUpdate.UpdateId);
                            if (drawerData != null)
                            {
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.UpdateDrawerData(drawerData));
                            }

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        case PendingUpdateTypes.PocketSignatureUpdate:
                            var pocketSignatures = new PocketSignaturesDb(dbConnection, mInfo.DeviceLocation.Id).GetByPocketId(priorityPendingUpdate.UpdateId);
                            if (pocketSignatures != null)
                            {
                                var pocketSignatureEnumerable = new List<WcfPocketSignature>
                                {
                                    pocketSignatures
                                };
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.UpdatePocketSignatures(pocketSignatureEnumerable));
                            }

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // Builds drawer sync info with employee -1 and sends it through
                        // UpdateDrawerRois; as with DrawerAdd, numbers above 14 are only logged
                        // and the row is still deleted.
                        case PendingUpdateTypes.DrawerDelete:
                            drawerNumber = priorityPendingUpdate.UpdateId;
                            if (drawerNumber > 14)
                            {
                                Log.Write(Log.Type.Error, "Invalid pending update, drawer number exceeds max value.  Deleting: " + priorityPendingUpdate.LogInfo());
                            }
                            else
                            {
                                var emptyDrawerSyncInfo = new DeviceToolSyncDb(dbConnection, -1, mInfo.UserDefinedFieldCache)
                                    .GetDrawerSyncInfoForService(drawerNumber, mInfo.DeviceLocation.Id);
                                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                    () => DeviceService.UpdateDrawerRois(emptyDrawerSyncInfo));
                            }
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // Reports every stored battery, whichever row triggered it.
                        case PendingUpdateTypes.BatteryUpdate:
                            List<WcfBattery> batteryUpdates = new WcfBatteryGetter(dbConnection).GetAll();
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.ReportBatteryStatus(batteryUpdates));

                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        // UpdateId is the employee here, and the row's TimeUpdated becomes the
                        // session time string.
                        case PendingUpdateTypes.Session:
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(
                                () => DeviceService.ReportSession(new WcfSession
                                {
                                    DeviceLocationID = mInfo.DeviceLocation.Id,
                                    EmployeeID = priorityPendingUpdate.UpdateId,
                                    SerialNumber = mInfo.Device.SerialNumber,
                                    SessionTime = ArchiveImageFileOps.GetTimeStampString(priorityPendingUpdate.TimeUpdated)
                                }));
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;

                        default:
                            // Unknown types are logged and deleted rather than retried.
                            Log.Write(Log.Type.Error, "Deleting unexpected pending update: " + priorityPendingUpdate.LogInfo());
                            pendingUpdateDb.Delete(priorityPendingUpdate);
                            break;
                    }
                }
                catch (CommunicationObjectFaultedException e)
                {
                    // Each handler logs and rethrows; FlushUpdatesAndEventLogsWrapConditions
                    // breaks the connection for channel faults, aborts and protocol errors and
                    // starts the back-off for the rest.
                    Log.Write(Log.Type.Error, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + ": " + e.Message);
                    throw;
                }
                catch (CommunicationObjectAbortedException e)
                {
                    Log.Write(Log.Type.Error, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + ": " + e.Message);
                    throw;
                }
                catch (ToolControlException e)
                {
                    Log.Write(Log.Type.Error, "Pending update request failed: " + priorityPendingUpdate.LogInfo() + "\n Service threw " + e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.Error, $"Pending update request failed: {priorityPendingUpdate.LogInfo()}\n Unexpected exception: {e}");
                    throw;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// For ids below 100000 only Tool is filled, from the database or as a deactivated
        /// placeholder with MasterToolID 0; when found, non-ToolChange rows are removed from the
        /// caller's list, so HandleToolPendingUpdate deletes only the ToolChange rows afterwards.
        /// For other ids each row type fills its own field, and a repeated type reloads the same
        /// field.
        /// </summary>
        private WcfToolUpdate CombinePendingUpdatesForSingleTool(DbConnection dbConnection, List<WcfPendingUpdate> updates, int toolId)
        {
            WcfToolGetter toolGetter = new WcfToolGetter(dbConnection);
            WcfToolUpdate updateObj = new WcfToolUpdate
            {
                ToolID = toolId
            };

            if (toolId < 100000)
            {
                updateObj.Tool = toolGetter.GetByPrimaryKey(toolId);
                if (updateObj.Tool == null)
                {
                    //A new tool is being kitted, this tool does not yet exist outside of the device, need to create it here.
                    updateObj.Tool = new WcfTool(toolId)
                    {
                        Deactivated = true,
                        MasterToolID = 0
                    };
                }
                else
                {
                    updates.RemoveAll(u => u.UpdateType != PendingUpdateTypes.ToolChange);
                }
            }
            else
            {
                foreach (WcfPendingUpdate update in updates)
                {
                    switch (update.UpdateType)
                    {
                        case PendingUpdateTypes.ToolChange:
                            updateObj.Tool = toolGetter.GetByPrimaryKey(toolId);
                            if (updateObj.Tool == null)
                            {
                                //A new tool is being kitted, this tool does not yet exist outside of the device, need to create it here.
                                updateObj.Tool = new WcfTool(toolId)
                                {
                                    Deactivated = true,
                                    MasterToolID = 0
                                };
                            }
                            break;
                        case PendingUpdateTypes.IssuedTool:
                            updateObj.UpdateIssuedTool = true;
                            updateObj.IssuedTool = new IssuedToolDb(dbConnection).GetById(toolId);
                            break;
                        case PendingUpdateTypes.ToolMaintenance:
                            updateObj.ToolMaintenances = new WcfToolMaintenanceGetter(dbConnection).FilterByToolId(toolId).ToArray();
                            break;
                        case PendingUpdateTypes.Pocket:
                            // Pocket and Quantity read the tool row directly; a missing PocketID
                            // becomes -1.
                            updateObj.PocketIdUpdate = toolGetter.GetByPrimaryKey(toolId).PocketID.GetValueOrDefault(-1);
                            break;
                        case PendingUpdateTypes.Quantity:
                            updateObj.QuantityUpdate = toolGetter.GetByPrimaryKey(toolId).Quantity;
                            break;
                        case PendingUpdateTypes.ToolStatus:
                            updateObj.ToolStatuses = new WcfToolStatusGetter(dbConnection).FilterByToolId(toolId).ToArray();
                            break;
                        case PendingUpdateTypes.ToolKit:
                            updateObj.KitTools = new WcfToolsParentChildGetter(dbConnection).FilterByParentId(toolId).ToArray();
                            break;
                        case PendingUpdateTypes.AssignToTool:
                            updateObj.AssignedEmployeeIds = new AssignedToolsGetter(dbConnection).FilterByToolId(toolId).Select(at => at.Id2).ToArray();
                            break;
                    }
                }
            }
            return updateObj;
        }

        /// <summary>
        /// Before sending a tool it first sends any dependency whose id is below 100000: its
        /// parent, a kit child, or a different logging tool. In those cases this tool's rows stay
        /// queued and idRemapRequired comes from the recursive call, so the priority loop reaches
        /// this tool again on a later call.
        /// </summary>
        private void HandleToolPendingUpdate(
            int toolId,
            PendingUpdateDb pendingUpdateDb,
            DbConnection dbConnection,
            out bool idRemapRequired)
        {
            List<WcfPendingUpdate> pendingUpdates =
                pendingUpdateDb.GetAllUpdatesForToolID(toolId)
                    .Where(u => u.UpdateType != PendingUpdateTypes.ToolResponsibility
                             && u.UpdateType != PendingUpdateTypes.ToolDelete)
                    .ToList();
            List<WcfToolUpdate> updates = new List<WcfToolUpdate>
            {
                CombinePendingUpdatesForSingleTool(dbConnection, pendingUpdates, toolId)
            };

            WcfToolUpdate o = updates.First();
            // Example: tool 512 gives true and tool 100512 gives false; a recursive call below may
            // overwrite the value.
            idRemapRequired = (toolId < 100000);

            var wcfToolParentChildListToCheck =
                o.Tool?.ParentToolID;
            if (wcfToolParentChildListToCheck != null
                && wcfToolParentChildListToCheck.Value < 100000)
            {
                Log.Write(string.Format("Pending tool update for {0} has un-synced parent id {1}.  Syncing parent instead.", toolId, wcfToolParentChildListToCheck.Value));
                HandleToolPendingUpdate(wcfToolParentChildListToCheck.Value, pendingUpdateDb, dbConnection, out idRemapRequired);
            }
            else
            {
                if (o.KitTools != null)
                {
                    var parentToTopParentRelationship = o.KitTools.
                        FirstOrDefault(kt => kt.ChildId < 100000);
                    if (parentToTopParentRelationship != null)
                    {
                        Log.Write(string.Format("Pending kit tool update for {0} has un-synced child id {1}.  Syncing child instead.", toolId, parentToTopParentRelationship.Id));
                        // The relationship's Id is its ChildId, so a tool id is passed here, as in
                        // the parent branch.
                        HandleToolPendingUpdate(parentToTopParentRelationship.Id, pendingUpdateDb, dbConnection, out idRemapRequired);
                        return;
                    }
                }
                // Lifted comparisons: with no IssuedTool the second test is false, so the tool is
                // sent directly.
                if (o.IssuedTool?.LoggingToolId != toolId
                    && o.IssuedTool?.LoggingToolId < 100000)
                {
                    Log.Write(string.Format("Pending tool update for {0} has un-synced logging tool id {1}.  Syncing parent instead.", toolId, o.IssuedTool.LoggingToolId));
                    HandleToolPendingUpdate(o.IssuedTool.LoggingToolId, pendingUpdateDb, dbConnection, out idRemapRequired);
                }
                else
                {
                    try
                    {
                        // The syncer returns whether the service matched the tool by id plus
                        // conflict event logs, and outputs the resulting updates as losers; the
                        // first of them is used below as the tool's final form.
                        var handles = DeviceToolSyncer.ToolUpdateToServiceHandleInfoConflict(updates, DeviceService, out var losers);

                        bool matchedServiceToolById = handles.Item1;
                        List<WcfEventLog> conflictEvents = handles.Item2;

                        // Row deletion and the id remap commit together, so a failed remap leaves
                        // the rows queued.
                        using (TransactionScope ts = new TransactionScope())
                        {
                            dbConnection.EnlistTransaction(Transaction.Current);
                            foreach (WcfPendingUpdate pu in pendingUpdates)
                            {
                                pendingUpdateDb.Delete(pu);
                            }

                            if (idRemapRequired || matchedServiceToolById)
                            {
                                new DeviceToolSyncDb(
                                    dbConnection,
                                    -1,
                                    mInfo.UserDefinedFieldCache)
                                    .RemapDeviceTools(losers, conflictEvents, !o.Tool.Deactivated);
                            }

                            ts.Complete();
                        }

                        // After the commit: a master tool refresh for the remapped tool's master
                        // id, a tool update for both the new and the old id, and a maintenance
                        // refresh only for a remapped tool that is still active.
                        if (idRemapRequired || matchedServiceToolById)
                        {
                            WcfToolUpdate toolResult = losers.First();
                            int masterToolId = new WcfToolGetter(dbConnection).GetByPrimaryKey(toolResult.Tool.ID).MasterToolID;
                            mInfo.EventManager.GetEvent<MasterToolUpdateEvent>().Publish(new ValueTuple<List<int>, List<int>>(new List<int>() { masterToolId }, null));
                            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Publish(new List<int>() { toolResult.Tool.ID, toolId });
                            if (idRemapRequired && !o.Tool.Deactivated)
                            {
                                mInfo.EventManager.GetEvent<ToolMaintenanceUpdateEvent>().Publish(toolResult.Tool.ID);
                            }
                        }
                    }
                    catch (ToolControlValidationException validationExcep)
                    {
                        // A duplicate serial number drops all of this tool's collected rows; other
                        // validation errors propagate.
                        if (validationExcep.ValidationErrors.Any(
                            e => e.Type == ValidationErrorTypes.Duplicate && e.Field == FieldTypes.SerialNumber))
                        {
                            Log.Write(validationExcep);
                            pendingUpdates.ForEach(u => pendingUpdateDb.Delete(u));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }
        #endregion Flush updates

        #region File transfer
        /// <summary>
        /// Returns true when a transfer was processed or when it failed; a failure arms the
        /// back-off so the caller's next call returns false without trying. AccessToServiceDenied
        /// and UnregisteredDevice back off without recording a communication error, and any
        /// exception other than ToolControlException is recorded as SoftwareFailure.
        /// </summary>
        private bool FlushFileTransferWrapConditions(DbConnection dbConnection)
        {
            Boolean dataTransferred;
            if (!mFileTransferConditionWaitActive)
            {
                try
                {
                    dataTransferred = FlushFileTransfer(dbConnection);
                    UpdateCommunicationError(
                        ConditionLocations.FileTransferSvc,
                        new ConditionInfo(ConditionCodes.Success, ConditionLocations.FileTransferSvc));

                    return dataTransferred;
                }
                catch (ToolControlException e)
                {
                    StartFileTransferConditionWaitTimer();

                    switch (e.Condition.Condition)
                    {
                        case ConditionCodes.AccessToServiceDenied:
                        case ConditionCodes.UnregisteredDevice:
                            break;
                        default:
                            UpdateCommunicationError(ConditionLocations.FileTransferSvc, e.Condition);
                            break;
                    }
                }
                catch (Exception)
                {
                    StartFileTransferConditionWaitTimer();
                    UpdateCommunicationError(
                            ConditionLocations.FileTransferSvc,
                            new ConditionInfo(ConditionCodes.SoftwareFailure, ConditionLocations.FileTransferSvc));

                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Processes the top-priority request for this serial number. The row is deleted after
        /// success, after the local-file errors caught below, and after the three
        /// ToolControlException conditions listed; channel faults, aborts, access denial and other
        /// errors throw and leave it queued.
        /// </summary>
        private bool FlushFileTransfer(DbConnection dbConnection)
        {
            Action<IEventAggregator> refreshAction = null;
            FileTransferRequestDb fileRequestDb = new FileTransferRequestDb(dbConnection);
            WcfFileTransferRequest priorityFileTransfer = fileRequestDb.GetTopPriority(mSerialNumber);

            if (priorityFileTransfer == null)
            {
                return false;
            }

            try
            {
                // The returned refresh action is invoked only after the row is deleted; it is
                // still null if the transfer itself threw.
                refreshAction = DeviceFileTransferrer.PerformFileTransferRequest(priorityFileTransfer, mInfo);                
                switch (priorityFileTransfer.Type)
                {
                    case FileTypes.DevLog:
                        // Completion is reported to the service only for device logs downloaded
                        // from it.
                        if (priorityFileTransfer.DownloadFromService)
                        {
                            priorityFileTransfer.SerialNumber = mSerialNumber;
                            ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => DeviceService.FileTransferComplete(priorityFileTransfer));
                        }
                        break;
                    case FileTypes.BadgingImage:
                        mInfo.EventManager.GetEvent<BadgeFormatFileDownloaded>().Publish(null);
                        break;
                }
            }
            catch (ArgumentException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer);
            }
            catch (FileNotFoundException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer);
            }
            catch (DirectoryNotFoundException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer);
            }
            catch (NotImplementedException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer);
            }
            catch (NotSupportedException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer);
            }
            catch (CommunicationObjectFaultedException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer, false);
                throw;
            }
            catch (UnauthorizedAccessException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer, false);
                // Access denial becomes a FileTransfer Error condition, so the wrapper records it
                // as a communication error and backs off.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.Error, ConditionLocations.FileTransfer));
            }
            catch (CommunicationObjectAbortedException e)
            {
                WriteExceptionDataToLog(e, priorityFileTransfer, false);
                throw;
            }
            catch (ToolControlException e)
            {
                ConditionCodes condition = e.Condition.Condition;
                if (condition == ConditionCodes.DevLogFileMissing ||
                    condition == ConditionCodes.DirectoryNotFound ||
                    condition == ConditionCodes.SoftwareFailure)
                {
                    Log.Write(Log.Type.Error,
                        "Service threw " + e.Message + ", deleting transfer request: " + priorityFileTransfer.LogInfo());
                }
                else
                {
                    Log.Write(Log.Type.Error,
                        "Service threw " + e.Message + "\n Transfer request will retry later: " + priorityFileTransfer.LogInfo());
                    throw;
                }                
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Error,
                    $"Unexpected exception: {e}\n Transfer request will retry later: {priorityFileTransfer.LogInfo()}");
                throw;
            }                        

            fileRequestDb.Delete(priorityFileTransfer.ID);
            refreshAction?.Invoke(mInfo.EventManager);
            return true;
        }

        /// <summary>
        /// isDeleting false drops the word, matching the branches that rethrow and keep the
        /// request.
        /// </summary>
        private void WriteExceptionDataToLog(Exception e, WcfFileTransferRequest request, bool isDeleting = true)
        {
            Log.Write(Log.Type.Error,
                            e.Message + ", " + (isDeleting ? "deleting" : "") + " transfer request: " + request.LogInfo());
        }

        /// <summary>
        /// Random.Next(120, 300) excludes 300, so the delay is 120 to 299 seconds; for example 187
        /// becomes Start(187000).
        /// </summary>
        private void StartFileTransferConditionWaitTimer()
        {
            mFileTransferConditionWaitActive = true;

            var randomTimeInSeconds = new Random().Next(120, 300);

            mFileTransferWaitTimer.Start(randomTimeInSeconds * 1000);

            Log.Write(Log.Type.Information,
                string.Format("Starting timer for {0} seconds until retrying file transfer again", randomTimeInSeconds));
        }

        /// <summary>
        /// Same back-off rule for the pending-update and event-log path, armed by the
        /// non-connection exception branches of FlushUpdatesAndEventLogsWrapConditions.
        /// </summary>
        private void StartPendingUpdateEventLogConditionWaitTimer()
        {
            mPendingUpdateEventLogConditionWaitActive = true;

            var randomTimeInSeconds =
                new Random().Next(120, 300);

            mPendingUpdateEventLogWaitTimer.Start(randomTimeInSeconds * 1000);

            Log.Write(Log.Type.Information,
                string.Format("Starting timer for {0} seconds until retrying updates or event logs again", randomTimeInSeconds));
        }
        #endregion File transfer             

        #region Event flush
        /// <summary>
        /// Skipped while its back-off is active. Each round reads the next event-log batch, then
        /// flushes all pending updates; if any caused an id remap the batch is discarded and reread
        /// next round, otherwise it is sent, and an empty batch ends the loop. Channel faults,
        /// aborts and protocol errors only break the connection; other failures arm the back-off,
        /// and DeviceDidntMatchService is not recorded as a communication error.
        /// </summary>
        private void FlushUpdatesAndEventLogsWrapConditions(DbConnection dbConnection)
        {
            if (mPendingUpdateEventLogConditionWaitActive)
            {
                return;
            }
            try
            {
                EventLogDb eventDb = new EventLogDb(dbConnection, purgeOutdatedEntries: true);

                while (true)
                {
                    var events = eventDb.GetNextBatch(mAutomationEngine?.AutomationsPresent ?? false);
                    bool refreshEventLogs;
                    FlushPendingUpdates(dbConnection, out refreshEventLogs);

                    if (!refreshEventLogs)
                    {
                        if (events.Count > 0)
                        {
                            FlushEventLogBatch(events, eventDb);
                        }
                        else
                        {
                            //no more events
                            UpdateCommunicationError(
                                    ConditionLocations.LogEventsSvc,
                                    new ConditionInfo(ConditionCodes.Success, ConditionLocations.LogEventsSvc));
                            break;
                        }
                    }
                    // Each successful round clears the LogEventsSvc error, so recovery shows
                    // before the queue is empty.
                    UpdateCommunicationError(
                            ConditionLocations.LogEventsSvc,
                            new ConditionInfo(ConditionCodes.Success, ConditionLocations.LogEventsSvc));
                }
            }
            catch (CommunicationObjectFaultedException)
            {
                BreakConnection();
            }
            catch (CommunicationObjectAbortedException)
            {
                BreakConnection();
            }
            catch (ProtocolException)
            {
                BreakConnection();
            }
            catch (ToolControlException tce)
            {
                StartPendingUpdateEventLogConditionWaitTimer();
                if (tce.Condition.Condition != ConditionCodes.DeviceDidntMatchService)
                {
                    UpdateCommunicationError(ConditionLocations.LogEventsSvc, tce.Condition);
                }
            }
            catch (Exception e)
            {
                StartPendingUpdateEventLogConditionWaitTimer();
                ConditionInfo cInfo = new ConditionInfo(ConditionCodes.SoftwareFailure,
                                                        ConditionLocations.LogEventsSvc,
                                                        e.Message);
                UpdateCommunicationError(ConditionLocations.LogEventsSvc, cInfo);
            }
        }

        /// <summary>
        /// Region ids below 100000 are set to null in the batch itself before sending. After the
        /// service accepts it, every event log with an id up to the batch's highest is deleted; for
        /// ids 41 to 45 all rows up to 45 go.
        /// </summary>
        private void FlushEventLogBatch(List<WcfEventLog> eventBatch, EventLogDb eventDb)
        {
            try
            {
                eventBatch.ForEach(eb => { if (eb.RoiID < 100000) eb.RoiID = null; });

                ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => DeviceService.ReportEventLog(eventBatch));
                eventDb.DeleteIdAndBelow(eventBatch.Max(eb => eb.ID));
            }
            catch (CommunicationObjectFaultedException e)
            {
                Log.Write(Log.Type.Error, e.Message);
                throw;
            }
            catch (CommunicationObjectAbortedException e)
            {
                Log.Write(Log.Type.Error, e.Message);
                throw;
            }
            catch (ToolControlException e)
            {
                Log.Write(Log.Type.Error, "Service threw " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }
        #endregion

        #region Connection handling
        /// <summary>
        /// Attached to both Closed and Faulted of the current channel.
        /// </summary>
        private void OnChannelClosed(object sender, EventArgs e)
        {
            if (IsConnected)
            {
                Log.Write("Channel closed or faulted");
            }
            BreakConnection();
        }

        private void OnServiceConnectionFaultedEvent(Object obj)
        {
            Log.Write(Log.Type.Error, "Service connection faulted");
            BreakConnection();
        }

        /// <summary>
        /// The IsConnected check makes the setter's side effects run once per lost connection,
        /// however many close, fault and exception paths report it.
        /// </summary>
        private void BreakConnection()
        {
            if (IsConnected)
            {
                Log.Write("Service connection broken");
                IsConnected = false;
            }
        }

        /// <summary>
        /// Success removes a location's entry; any other condition records or replaces it. The
        /// CommunicationError status is written only when the set turns non-empty or empty relative
        /// to mCommunicationErrorIsActive: two failing locations then one recovering writes
        /// nothing, and the second recovering clears the status. Diagnostics are refreshed on every
        /// call.
        /// </summary>
        private void UpdateCommunicationError(ConditionLocations cLocation, ConditionInfo cInfo)
        {
            lock (mCommErrorLockObject)
            {
                if (mCommunicationErrors.ContainsKey(cLocation))
                {
                    if (cInfo.Condition == ConditionCodes.Success)
                    {
                        mCommunicationErrors.Remove(cLocation);
                    }
                    else
                    {
                        mCommunicationErrors[cLocation] = cInfo;
                    }
                }
                else
                {
                    if (cInfo.Condition != ConditionCodes.Success)
                    {
                        mCommunicationErrors.Add(cLocation, cInfo);
                    }
                }

                if (mCommunicationErrors.Count > 0)
                {
                    if (mCommunicationErrorIsActive.GetValueOrDefault(false) == false)
                    {
                        DeviceStatusHelper.UpdateDeviceStatusState(
                            true,
                            ToolStatuses.CommunicationError,
                            mInfo,
                            (int)mInfo.Device.ToolId,
                            false,
                            null,
                            true);
                        mCommunicationErrorIsActive = true;
                    }
                }
                else
                {
                    if (mCommunicationErrorIsActive.GetValueOrDefault(true) == true)
                    {
                        DeviceStatusHelper.UpdateDeviceStatusState(
                            false,
                            ToolStatuses.CommunicationError,
                            mInfo,
                            (int)mInfo.Device.ToolId,
                            false,
                            null,
                            true);
                        mCommunicationErrorIsActive = false;
                    }
                }

                SendCommDiagnosticsInfo();
            }
        }

        #endregion
        /// <summary>
        /// Sends a fresh listing only while a listener watches the CommunicationError target: a
        /// sentinel, then one info entry per failing location or a single no-errors entry. The lock
        /// is re-entered when called from UpdateCommunicationError, which C# monitors allow.
        /// </summary>
        private void SendCommDiagnosticsInfo()
        {
            if (mDiagnosticsCallback == null || mDiagnosticsTargetStatus != ToolStatuses.CommunicationError)
            {
                return;
            }

            lock (mCommErrorLockObject)
            {
                mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.TestStartSentinel, ""));

                if (mCommunicationErrors.Count == 0)
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, "No comm errors found"));
                }
                else
                {
                    foreach (var error in mCommunicationErrors)
                    {
                        mDiagnosticsCallback?.Invoke(
                            GenerateMonitor(
                                ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo,
                                string.Format("{0}\n{1}", error.Key, error.Value.DevInfo())));
                    }
                }
            }
        }

        /// <summary>
        /// A null callback ends diagnostics and returns the device to Normal mode. For the Locked
        /// target it reports the first state that applies: connected, update pending, cancelled;
        /// otherwise a newly attached listener is shown any step in progress, and the loop is woken
        /// so a connection attempt runs with the diagnostic steps. Only Locked and
        /// CommunicationError targets are handled.
        /// </summary>
        private void OnServiceDiagnosticsRequested(
            (Action<DiagnosticTestMonitor> tests, ToolStatuses targetStatus) request)
        {
            Action<DiagnosticTestMonitor> tests = request.tests;
            mDiagnosticsTargetStatus = request.targetStatus;

            bool callbackWasNull = mDiagnosticsCallback == null;
            mDiagnosticsCallback = tests;

            if (tests != null)
            {
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.ServiceConnectionDiagnostics);
            }
            else
            {
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            }

            if (mDiagnosticsTargetStatus == ToolStatuses.Locked)
            {
                if (IsConnected)
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(
                                ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                                GUIStrings.ServiceConnection + " " +GUIStrings.OK));
                    return;
                }
                if (!string.IsNullOrEmpty(mSoftwareUpdatePending))
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(
                                ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                                GUIStrings.SoftwareUpdate + " (9.18.1.0403 => " + mSoftwareUpdatePending + ") " + GUIStrings.Pending));
                    return;
                }
                if (mCancel)
                {
                    mDiagnosticsCallback?.Invoke(GenerateMonitor(
                                ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                                GUIStrings.ServiceConnection + " " +GUIStrings.Cancelled));
                    return;
                }

                if (callbackWasNull)
                {
                    if (mCurrentDiagnosticsMonitor != null)
                    {
                        mDiagnosticsCallback?.Invoke(GenerateMonitor(
                                    ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                                    GUIStrings.Diagnostics + " " +GUIStrings.ServiceConnection + " "+ GUIStrings.InProcess));

                        mDiagnosticsCallback?.Invoke(mCurrentDiagnosticsMonitor);
                    }
                    else
                    {
                        mDiagnosticsCallback?.Invoke(GenerateMonitor(
                                    ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                                    GUIStrings.Diagnostics + " " + GUIStrings.OK));
                    }
                }


                if (mDiagnosticsCallback != null)
                {
                    KickBackgroundProcess();
                }
            }
            else if (mDiagnosticsTargetStatus == ToolStatuses.CommunicationError)
            {
                SendCommDiagnosticsInfo();
            }
            else
            {
                mDiagnosticsCallback?.Invoke(GenerateMonitor(
                            ServiceConnectDiagnosticsVM.DiagnosticTests.TestInfo, 
                            "Requested status " + mDiagnosticsTargetStatus + " not supported for service diagnostics"));
            }
        }

        /// <summary>
        /// Wakes the background loop if it is waiting in Monitor.Wait; Pulse has to be called while
        /// holding the same lock.
        /// </summary>
        private void KickBackgroundProcess()
        {
            lock (mLockObject)
            {
                Monitor.Pulse(mLockObject);
            }
        }
    }
}
