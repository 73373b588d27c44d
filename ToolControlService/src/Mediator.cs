/*
 * Coordinates the service side. The constructor builds the database connection string and a cap on
 * device-update connections, and Initialize hooks up events before a background worker runs schema
 * updates, builds the managers, marks devices offline and tunes the thread pool. Initialized turns
 * true only when that worker ends without error. Admin and device requests arrive through this
 * class and are turned into database work. ExecuteUpdater runs batches of update managers in one
 * transaction, then sends their callbacks. File pushes and pulls go through factories, and I/O and
 * argument failures are mapped to ToolControlException condition codes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Common;
using Common.EventAggregator;
using Common.EventAggregator.Events;
using ToolControlOperations;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlService.FileManagement.Attachments;
using ToolControlService.ToolCribSeatManagement;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using static ToolControlSystem.Events;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.UserDefinedFields;

namespace ToolControlService
{
    using ToolControlService.Constants;
    using Transactions = System.Transactions;

    /// <summary>
    /// Central organizer for service-side handling
    /// </summary>
    public class Mediator : IServiceInfo, IReportEventLog, IMediator_AdminInterface
    {
        /// <summary>
        /// Assigned once in the constructor, using Windows or SQL login as the preferences choose.
        /// Every connection opened by this class is built from it.
        /// </summary>
        private readonly System.Data.Common.DbConnectionStringBuilder mDbConnectionString;
        public DbConnectionStringBuilder DbConnectionString => mDbConnectionString;

        public int StreamingServicePort => mServicePreferences.ServiceStreamingPort;

        /// <summary>
        /// Set in the constructor when initialization is deferred, and otherwise by the background
        /// initializer. Until then it stays null, which is why Dispose casts it with a null check.
        /// </summary>
        public IUserDefinedFieldCacheProvider UserDefinedFieldCache { get; private set; }
        private EmailSupport mEmailManager;
        private NotificationsManager mNotificationsMgr;
        private DeviceOnlineManager mDeviceOnlineMgr;
        private DateChangeMonitorWindows mDateChangeMonitor;
        private FileManagement.AutomatedDataRetentionManager mAutomatedDataRetentionManager;
        /// <summary>
        /// Private event hub for service-internal events such as date changes and system-error
        /// reports. It is passed to each update manager in ExecuteUpdater.
        /// </summary>
        private readonly IEventAggregator mServiceEventAggregator = new EventAggregator();
        public IEventAggregator ServiceEventAggregator => mServiceEventAggregator;
        /// <summary>
        /// Holds the connected admin channels. Admin callbacks fan out through it and the tool crib
        /// seat manager is built on it.
        /// </summary>
        private readonly AdminChannelList mAdminList = new AdminChannelList();

        /// <summary>
        /// Holds the connected device channels. Its StatusChanged event drives online and offline
        /// handling, and its online serial numbers decide whether a closed channel is reported.
        /// </summary>
        private readonly DeviceChannelList mDeviceList = new DeviceChannelList();
        public IEmailSupport EmailManager => mEmailManager;

        /// <summary>
        /// Set to true only in OnInitializationCompleted, after the background initializer finishes
        /// without error.
        /// </summary>
        private bool mInitialized = false;
        public bool Initialized
        {
            get { return mInitialized; }
        }

        private Authenticator mAuthenticator;

        private ScheduledReportQueue mReportScheduler;

        public WcfAdminConnectionInfo GetAdminConnectionInfo()
        {
            // Stays null if the host lookup fails, so callers may get connection info with no host
            // name.
            string fqdn = null;
            try
            {
                fqdn = Dns.GetHostEntry("localhost").HostName;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"Failed getting hostname: {e}");
            }

            // Falls back to None when the parameter cannot be read. That covers a failed
            // connection, a missing row, or a ValueLong with no value, which throws on .Value and
            // lands in the catch below.
            AuthenticationMode authType = AuthenticationMode.None;
            try
            {
                using (DbConnection conn = DalFactory.GetDbConnection(mDbConnectionString))
                {
                    conn.Open();
                    ServiceParametersDb dbLib = new ServiceParametersDb(conn);
                    var authParam = dbLib.Get(ParameterNamesService.AUTHENTICATION_MODE);
                    authType = (AuthenticationMode)authParam.ValueLong.Value;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"Failed getting auth mode: {e}");
            }

            // Builds the info from the current preferences on each call, so later preference
            // changes show up here.
            return new WcfAdminConnectionInfo(
                new WcfBasicConnectionInfo("9.18.1.0403", mServicePreferences.ServiceStreamingPort),
                new WcfDbConnectionInfo(
                    mServicePreferences.UseServiceForDbCalls,
                    mServicePreferences.DatabaseServer,
                    mServicePreferences.DatabaseName,
                    mServicePreferences.AdminDatabaseUser,
                    mServicePreferences.AdminDatabasePassword),
                new WcfServiceInfo(
                    mServicePreferences.ServiceName,
                    fqdn,
                    mServicePreferences.ServicePort,
                    mServicePreferences.ServiceStreamingPort,
                    mServicePreferences.FileServerPath,
                    mServicePreferences.DisableAttachments,
                    mServicePreferences.DisableGZipStreaming,
                    mServicePreferences.DisableBinaryFormatterStreaming,
                    ServicePreferences.CoerceDashboardRefreshDelaySeconds(mServicePreferences
                        .DashboardRefreshDelaySeconds)))
            {
                AuthenticationType = authType
            };
        }

        public ToolCribSeatManager ToolCribSeatManager { get; private set; }
        private readonly ServicePreferences mServicePreferences;
        /// <summary>
        /// Counting semaphore that starts full. Its capacity comes from
        /// DeviceUpdateMaxDbConnections, kept within 1 to 200.
        /// </summary>
        public readonly Semaphore DeviceUpdateDbSemaphore;

        /// <summary>
        /// Ctor
        /// </summary>
        public Mediator(ServicePreferences preferences, bool initialize = true)
        {
            // File locations are configured and keys generated first, because the password
            // decryption below goes through ServiceKeyManager.
            mServicePreferences = preferences;
            FileTypesLocator.ConfigForServiceOrServiceConfig(mServicePreferences);
            ServiceKeyManager.MakeNewAsymmetricKeys();
            new ServicePreferencesFileManager().ConvertFromLegacyAndSave(mServicePreferences);

            // use sql server (mode 0; default)
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLServer;
            // With Windows authentication no user name or password goes into the connection
            // string. Otherwise the stored encrypted password is decrypted and used with the
            // configured user.
            if (preferences.DatabaseUseWindowsAuthentication)
            {
                mDbConnectionString = DalFactory.CreateSqlDatabaseConnectionString(preferences.DatabaseServer, preferences.DatabaseName);
            }
            else
            {
                // if encrypted password is blank (everything function (empty)) then we /will/ fail at login to db... so don't try.
                if (string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_6_X))
                {
                    // Construction stops here with an exception, so no Mediator exists without a
                    // usable database login.
                    Log.Write(Log.Type.Critical, "Database password is not set.  Please run Service_Config.exe to set database login");
                    throw new Exception("No database password defined");
                }
                mDbConnectionString = DalFactory.CreateSqlDatabaseConnectionString(preferences.DatabaseServer, preferences.DatabaseName, preferences.DatabaseUser, ServiceKeyManager.DecryptKey(preferences.DatabasePassword_V9_0_6_X));
            }

            int sqlSemaphoreCount = mServicePreferences.DeviceUpdateMaxDbConnections;
            // Out-of-range values are replaced rather than clamped. For example, 0 or 500 both
            // become 40, and 150 is kept.
            if (sqlSemaphoreCount < 1 || sqlSemaphoreCount > 200)
            {
                Log.Write(Log.Type.Warning, $"Invalid value {sqlSemaphoreCount} for maxDbUpdateConnections, replacing with default 40");
                sqlSemaphoreCount = 40;
            }
            DeviceUpdateDbSemaphore = new Semaphore(sqlSemaphoreCount, sqlSemaphoreCount);

            // Each new log file gets a diagnostic header. Dispose removes this handler, because
            // the static Log event would otherwise keep this instance alive.
            Log.LogRolloverEvent += OnLogRolloverEvent;

            // Passing false gives a lighter instance with only the user-defined-field cache. It
            // has no event subscriptions, managers or background initialization, and Initialized
            // stays false.
            if (initialize)
            {
                Initialize();
            }
            else
            {
                UserDefinedFieldCache = new UdfCacheManager(mDbConnectionString, false);
            }
        }

        private void OnLogRolloverEvent()
        {
            // Any exception is swallowed, so a failure while writing the header never disrupts
            // logging itself.
            try
            {
                // for each new log, supply some info that we can use for diagnosing issues.
                var sb = new StringBuilder();
                sb.AppendLine(LogExtensions.CommonIdInfoString);
                // Null-conditional because the handler only reads the field. A null preferences
                // object just appends an empty line.
                sb.AppendLine(mServicePreferences?.LogInfo());
                sb.AppendLine(LogExtensions.CultureInfoString);
                sb.AppendLine(LogExtensions.OsVersionInfo);
                if (FileTypesLocator.ProgramDataFolderOverride != null)
                {
                    sb.AppendLine("Program data folder override is " + FileTypesLocator.ProgramDataFolderOverride);
                }
                Log.Write(sb.ToString());
                // The result is discarded; the call is made so license checking runs again with
                // each new log.
                ToolControlOperations.LicenseValidator.GetCurrent();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Event on server disposal
        /// </summary>
        public void Dispose()
        {
            // Unhooking comes first so no rollover or date callback reaches objects that are being
            // disposed.
            Log.LogRolloverEvent -= OnLogRolloverEvent;

            // The monitor only exists once the background initializer has reached that step, so it
            // may still be null here.
            if (mDateChangeMonitor != null)
            {
                mDateChangeMonitor.Dispose();
                mDateChangeMonitor = null;
            }
            mServiceEventAggregator.GetEvent<DateChangedEvent>().Unsubscribe(OnDateChangedEvent);
            ServiceEventAggregator.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Unsubscribe(OnReportSystemErrorEvent);
            mDeviceList.StatusChanged -= OnDeviceListStatusChanged;

            // Every manager is disposed with a null check, because any of them may not have been
            // created yet if initialization is still running, failed part way, or was skipped.
            mEmailManager?.Dispose();
            mReportScheduler?.Dispose();
            mNotificationsMgr?.Dispose();
            mDeviceOnlineMgr?.Dispose();
            ((IDisposable)UserDefinedFieldCache)?.Dispose();
            mAutomatedDataRetentionManager?.Dispose();
        }

        /// <summary>
        /// Performs basic, initial tasks
        /// </summary>
        private void Initialize()
        {
            // The device status handler is attached before anything else, so connect and
            // disconnect events that arrive during initialization are still handled.
            mDeviceList.StatusChanged += OnDeviceListStatusChanged;
            ServiceEventAggregator.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Subscribe(OnReportSystemErrorEvent);
            // The authenticator and seat manager are created synchronously, so admin logins can be
            // served while the background initializer is still running.
            mAuthenticator = new Authenticator();
            ToolCribSeatManager = new ToolCribSeatManager(mAdminList);

            // run time-expansive updates in a separate thread so as to not halt admins from connecting while the updates are progressing
            var initWorker = new System.ComponentModel.BackgroundWorker();
            // DoWork runs on a thread-pool thread. RunWorkerCompleted receives any exception
            // thrown there through e.Error, and OnInitializationCompleted inspects it.
            initWorker.DoWork += InitializeLongRunning;
            initWorker.RunWorkerCompleted += OnInitializationCompleted;
            initWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Initialize that can take an extended amount of time
        /// </summary>
        private void InitializeLongRunning(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The schema update runs first because every later step reads or writes tables that
            // may depend on it.
            var dbUpdater = new DbUpdater(mDbConnectionString);
            dbUpdater.DbUpdate();

            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            {
                conn.Open();
                ProfileDefaultChecker.VerifyAndFixDefaultProfiles(conn);
            }

            // Replaces any cache the constructor might have made. It is built after the schema
            // update so that it reads the updated tables.
            UserDefinedFieldCache = new UdfCacheManager(mDbConnectionString, false);

            // These managers take this Mediator as their collaborator. mDeviceOnlineMgr must exist
            // before the offline loop below uses it.
            mEmailManager = new EmailSupport(this);
            mNotificationsMgr = new NotificationsManager(this);
            mDeviceOnlineMgr = new DeviceOnlineManager(this, this);
            mReportScheduler = new ScheduledReportQueue(this);

            int updateCount = 0;
            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            {
                conn.Open();

                // Mark all device tool statuses as offline
                new ToolStatusDb(conn).AddForActiveDevices(new WcfToolStatus(-1, 17, DateTime.UtcNow, (int?)null, null, null));

                // Serial numbers are sorted so the log listing below is in a stable, readable
                // order.
                var serialNumbers = new WcfDeviceGetter(conn)
                    .FilterByToolNotDeactivated()
                    .Select(d => d.SerialNumber)
                    .OrderBy(x => x)
                    .ToList();
                // Every active device is reported as offline at startup. Devices that reconnect
                // later go online again through OnDeviceListStatusChanged.
                serialNumbers.ForEach(d => mDeviceOnlineMgr.DeviceOnlineStatusChange(d, false, true));
                updateCount = serialNumbers.Count;

                var deviceStatusChangeLoggingSB = new System.Text.StringBuilder($"Active Device Serial Numbers: ({updateCount})");
                // Writes 15 serial numbers per log line. For example, 32 devices give lines of 15,
                // 15 and 2 after the header with the count.
                for (var i = 0; i < updateCount; i += 15)
                {
                    deviceStatusChangeLoggingSB.Append("\n" + String.Join(", ", serialNumbers.Skip(i).Take(15)));
                }

                Log.Write(deviceStatusChangeLoggingSB.ToString());
            }

            mAutomatedDataRetentionManager = new FileManagement.AutomatedDataRetentionManager(mServicePreferences, mDbConnectionString);
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => mAutomatedDataRetentionManager.AutomatedDataCleanup());

            // add monitor for the time so we run every day at midnight
            mDateChangeMonitor = new DateChangeMonitorWindows(mServiceEventAggregator);
            mServiceEventAggregator.GetEvent<DateChangedEvent>().Subscribe(OnDateChangedEvent);

            // set min and max thread counts
            int workerThreadsMax, completionPortThreadsMax;
            ThreadPool.GetMaxThreads(out workerThreadsMax, out completionPortThreadsMax);
            Log.Write($"GetMaxThreads: worker threads: {workerThreadsMax}; compPortThreads: {completionPortThreadsMax}");
            int workerThreadsMin, completionPortThreadsMin;
            ThreadPool.GetMinThreads(out workerThreadsMin, out completionPortThreadsMin);
            Log.Write($"GetMinThreads: worker threads: {workerThreadsMin}; compPortThreads: {completionPortThreadsMin}");
            // A configured minimum below 28 is replaced with a value sized to the device count.
            // For example, 50 active devices give (50 + 10) * 2 = 120 worker threads.
            var minWorker = mServicePreferences.MinWorkerThreads;
            if (minWorker < 28)
            {
                minWorker = (updateCount + 10) * 2;
                Log.Write(Log.Type.Warning, $"Too low value ({mServicePreferences.MinWorkerThreads}) for minThreads, replacing with calculated value {minWorker}");
            }
            // The minimum can never exceed the pool maximum, so the value is capped at
            // workerThreadsMax. The completion-port minimum is left at its current value.
            if (minWorker > workerThreadsMax)
            {
                Log.Write(Log.Type.Warning, $"Too high value {minWorker} for minThreads, replacing with max threads limit {workerThreadsMax}");
                minWorker = workerThreadsMax;
            }
            ThreadPool.SetMinThreads(minWorker, completionPortThreadsMin);
            Log.Write($"dev debug: setting min worker threads to {minWorker}");
        }

        /// <summary>
        /// Post initialization update
        /// </summary>
        private void OnInitializationCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A failed initialization is logged and flushed before the throw, so the error is
            // recorded even if the throw ends the process. Initialized stays false.
            if (e.Error != null)
            {
                Log.Write(Log.Type.Critical, "Error encountered during system Initialization {0}", e.Error);
                Log.Flush();
                // If we fail to initialize the system, we need to stop the whole service. There should be error already logged above.
                throw new Exception(58.ToString());
            }
            Log.Write("System initialization complete");
            mInitialized = true;
            // The handlers are detached and the worker disposed because it is used only once.
            var worker = sender as System.ComponentModel.BackgroundWorker;
            if (worker != null)
            {
                worker.DoWork -= InitializeLongRunning;
                worker.RunWorkerCompleted -= OnInitializationCompleted;
                worker.Dispose();
            }

            // Called only once initialization has succeeded, because mReportScheduler is created
            // inside the background initializer.
            mReportScheduler.OnScheduledReportUpdated(-1);
        }

        /// <summary>
        /// Calls any internal functions that need to change based on the date
        /// </summary>
        private void OnDateChangedEvent(object data)
        {
            Log.Write("Entering...");
            // Temporary transfer files are cleaned on every date-change event, whatever the time
            // of day.
            FileTransferFolderCleanup();

            // only run data retention if we're < 5 minutes after midnight. If the service crashes
            // at midnight we won't want to do any cleanup after just restarting.
            if (DateTime.Now < DateTime.Today.AddMinutes(5))
            {
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => mAutomatedDataRetentionManager.AutomatedDataCleanup());
            }
            else
            {
                Log.Write("Did not run automated data retention cleanup because it wasn't within 5 minutes after midnight.");
            }
        }

        /// <summary>
        /// Callback for when the device channel list is updated
        /// </summary>
        private void OnDeviceListStatusChanged(DeviceListStatusChangeInfo info)
        {
            // Each serial number in the change is handled on its own, so one event can cover
            // several devices.
            foreach (string serialNumber in info.SerialNumbers)
            {
                // A disconnect from an old channel is ignored when the same serial number is
                // already online on a newer channel. Otherwise a reconnected device would be
                // marked offline.
                if (!info.IsConnecting && mDeviceList.SerialNumbersOnline.Any(s => s == serialNumber))
                {
                    Log.Write($"Device {serialNumber} old channel closed, but has already reconnected so will not be marked offline");
                    continue;
                }
                // The status is persisted through the updater first, and then the online manager
                // is told about the change.
                ExecuteUpdater(new DeviceOnlineServiceUpdater(serialNumber, info.IsConnecting), -1);
                mDeviceOnlineMgr.DeviceOnlineStatusChange(serialNumber, info.IsConnecting, false);
            }
        }

        private void OnReportSystemErrorEvent(WcfEventLog eventLog)
        {
            // Wraps the single log in a list so it goes through the same database write, admin
            // callback and notification path as device-reported logs.
            this.ReportEventLogs(new List<WcfEventLog>() { eventLog });
        }

        public void SendCallbacksToAllAdmins(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            mAdminList.SendCallbacksToAllAdmins(callbackUpdates);
        }

        public void SendCallbacksToAllDevices(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            mDeviceList.SendCallbacksToAllDevices(callbackUpdates);
        }

        public void SendPendingUpdatesToAllDevices()
        {
            mDeviceList.SendPendingUpdatesToAllDevices();
        }

        public void ExecuteCallbackOnDevice(string serialNumber, ICallbackUpdate callback)
        {
            mDeviceList.ExecuteCallbackOnDevice(serialNumber, callback);
        }

        /// <summary>
        /// Each call returns a new manager bound to the shared admin list, so the manager can add
        /// and remove its channel from that list.
        /// </summary>
        public ChannelManager RegisterAdminChannel()
        {
            return ChannelManagerFactory.CreateAdminChannelManager(mAdminList);
        }

        public ChannelManagerDevice RegisterDeviceChannel(WcfDevice device, WcfLocation deviceLocation, bool isTestMode)
        {
            // Passes the device details and shared state the device channel manager needs.
            // Registering the channel in mDeviceList is what later raises StatusChanged.
            return ChannelManagerFactory.CreateDeviceChannelManager(mDeviceList, mDbConnectionString, device, deviceLocation, UserDefinedFieldCache, mServicePreferences, isTestMode);
        }

        public AuthenticationResult AuthenticateUser(string userName, string password, string newPassword, out int employeeId)
        {
            // The out value starts at -1 and is reset to -1 on every non-success path, so callers
            // never get an employee id without a successful result.
            employeeId = -1;

            // A null new password means a plain login. Any other value, even an empty string,
            // takes the password-change path below.
            if (newPassword == null)
            {
                using (var conn = DalFactory.GetDbConnection(DbConnectionString))
                {
                    conn.Open();
                    // Authentication parameters are reloaded from the database on each call, so
                    // changed policy applies without a restart.
                    mAuthenticator.AuthenticationParametersCurrent = new ServiceParametersDb(conn).GetAuthenticationParams();
                    var result = mAuthenticator.AuthenticateUser(userName, password, conn, out employeeId);
                    if (result != AuthenticationResult.Success)
                    {
                        employeeId = -1;
                    }
                    return result;
                }
            }

            // Change password
            if (string.IsNullOrEmpty(newPassword))
            {
                return AuthenticationResult.BlankPassword;
            }

            // Compared as plain strings with the current password, before authentication.
            if (newPassword == password)
            {
                return AuthenticationResult.TheSamePasswordAsPrevious;
            }

            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            {
                conn.Open();
                mAuthenticator.AuthenticationParametersCurrent = new ServiceParametersDb(conn).GetAuthenticationParams();
                var result = mAuthenticator.AuthenticateUser(userName, password, conn, out employeeId);
                // Both a normal success and a forced-change result allow the change. In both cases
                // the caller gets Success, and the employee's force-change flag is cleared in the
                // update.
                switch (result)
                {
                    case AuthenticationResult.Success:
                    case AuthenticationResult.ForcePasswordChange:
                        var employee = new EmployeeDb(conn, true).GetById(employeeId);
                        var updater = new EmployeeServiceUpdater(new WcfEmployeeUpdate()
                        {
                            Employee = employee,
                            EmployeeAccess = new WcfEmployeeAccess()
                            {
                                EmployeeId = employeeId,
                                ForcePwChange = false,
                                PwHash = newPassword
                            }
                        });
                        // Runs the change as a normal update in its own transaction, logged
                        // against the employee who is changing the password.
                        ExecuteUpdater(updater, employeeId);
                        return AuthenticationResult.Success;
                    default:
                        employeeId = -1;
                        return result;
                }
            }
        }

        /// <summary>
        /// Manages and executes the update
        /// </summary>
        public void ExecuteUpdater(IServiceUpdateManager manager, int loggedInEmployeeId)
        {
            // Wraps the single manager in a one-element list so it takes the same transactional
            // path as a batch.
            ExecuteUpdater(new List<IServiceUpdateManager>() { manager }, loggedInEmployeeId);
        }

        /// <summary>
        /// Manages and executes the updates accordingly
        /// </summary>
        public void ExecuteUpdater(IReadOnlyList<IServiceUpdateManager> managers, int loggedInEmployeeId)
        {
            // Stays true unless the batch completes, so failed batches always write their update
            // list. Successful ones do so only if some manager asks for it.
            bool logCommandInfo = true;
            var updateListLog = new StringBuilder();
            try
            {
                // The start line is logged only for batches of two or more.
                if (managers.Count > 1)
                {
                    if (loggedInEmployeeId == -1)
                    {
                        Log.Write($"Starting {managers.Count} updates");
                    }
                    else
                    {
                        Log.Write($"Starting {managers.Count} update requests by employee {loggedInEmployeeId}");
                    }
                }

                var adminCallbacks = new List<ICallbackUpdate>();
                bool devicePendingUpdateGenerated = false;
                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                {
                    // The captured log, callback list and flag are reset at the start of the
                    // lambda, so each run of it begins from empty.
                    updateListLog.Clear();
                    adminCallbacks.Clear();
                    devicePendingUpdateGenerated = false;
                    // All managers share one transaction: a validation failure or exception in any
                    // one of them rolls back every earlier update in the batch, because Complete
                    // is never reached. The connection is closed after the scope has committed (Mono's SqlClient rolls back
                    // a commit whose connection was closed before it).
                    using (var conn = DalFactory.GetDbConnection(DbConnectionString))
                    using (var t = new Transactions.TransactionScope())
                    {
                        {
                            conn.Open();
                            var logInfo = new LogInfo(conn, loggedInEmployeeId, DateTime.UtcNow);
                            foreach (var manager in managers)
                            {
                                try
                                {
                                    updateListLog.AppendLine(manager.GetUpdateType() + ": " + manager.GetUpdateInfo());
                                    // Validation runs inside the transaction with the same
                                    // connection and log info as the update. Any validation
                                    // message aborts the whole batch.
                                    var validation = manager.Validate(logInfo);
                                    if (validation.Count > 0)
                                    {
                                        throw new ToolControlValidationException(ConditionLocations.Mediator_Updates, validation);
                                    }
                                    manager.ManageUpdate(logInfo, mServiceEventAggregator);
                                    // Callbacks are only collected here. They are sent after the
                                    // transaction has committed, so admins never see changes that
                                    // were rolled back.
                                    adminCallbacks.AddRange(manager.Callbacks);
                                    devicePendingUpdateGenerated |= manager.GeneratesDevicePendingUpdates;
                                }
                                catch (ToolControlException)
                                {
                                    // don't wrap ToolControlErrors thrown or generated in the logic
                                    throw;
                                }
                                catch (System.Data.SqlClient.SqlException)
                                {
                                    // SQL exceptions are rethrown unwrapped, and the previous
                                    // state of the failing manager is recorded for the log.
                                    updateListLog.AppendLine("Update failed. Previous =\n" + manager.GetPreviousInfo());
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    updateListLog.AppendLine($"Update failed. Previous =\n{manager.GetPreviousInfo()}\n{e}");
                                    // Any other failure is replaced by a general condition code.
                                    // The details are written only to the update log.
                                    throw new ToolControlException(new ConditionInfo(ConditionCodes.General, ConditionLocations.Mediator_Updates));
                                }
                            }
                        }
                        t.Complete();
                    }
                }, ConditionLocations.Mediator_Updates);
                // Reached only after the wrapper returns, that is, after the transaction
                // committed.
                SendCallbacksToAllAdmins(adminCallbacks);
                if (devicePendingUpdateGenerated)
                {
                    // Devices are asked for pending updates once per batch, however many managers
                    // set the flag.
                    SendPendingUpdatesToAllDevices();
                }

                // An empty manager list gives false here, so a successful empty batch writes
                // nothing.
                logCommandInfo = managers.Any(m => m.AlwaysWriteLogs);
            }
            catch (ToolControlException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Non-ToolControl exceptions that escape the wrapper are added to the update log
                // and replaced with a general condition code.
                updateListLog.AppendLine(e.ToString());
                throw new ToolControlException(new ConditionInfo(ConditionCodes.General, ConditionLocations.Mediator_Updates));
            }
            finally
            {
                if (logCommandInfo)
                {
                    Log.Write(updateListLog);
                }
            }
        }

        public void CheckForNotifications(List<WcfEventLog> events)
        {
            mNotificationsMgr.FilterEvents(events);
        }

        public void ReportEventLogs(List<WcfEventLog> eventLogs)
        {
            // The logs are written in one transaction. Admin callbacks and notification filtering
            // happen only after it commits.
            var eventLogsManager = new DeviceEventLogManager(eventLogs);
            using (var conn = DalFactory.GetDbConnection(DbConnectionString))
            using (var t = new Transactions.TransactionScope())
            {
                {
                    conn.Open();
                    eventLogsManager.ManageUpdate(conn);
                }
                t.Complete();
            }
            SendCallbacksToAllAdmins(eventLogsManager.Callbacks);

            CheckForNotifications(eventLogs);
        }

        public string RequestDeviceUpdater(ICallbackUpdate callbackUpdate, int loggedInEmployeeId, int deviceLocationId)
        {
            // Not logged in by substitute employee should never happen as client only sends to connected devices
            if (loggedInEmployeeId == -1)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ToolNotConnected, ConditionLocations.Mediator_RequestDeviceUpdater));
            }

            try
            {
                string serialNumber;
                using (var conn = DalFactory.GetDbConnection(DbConnectionString))
                {
                    conn.Open();
                    var logInfo = new LogInfo(conn, loggedInEmployeeId, DateTime.UtcNow);
                    // Looks up the device by its inventory location. The connection is closed
                    // before the callback is sent, so no connection is held during device
                    // communication.
                    var device = new WcfDeviceGetter(conn).GetByInventoryLocationId(deviceLocationId);
                    if (device == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceNotFound, ConditionLocations.Mediator_RequestDeviceUpdater_GetDevice), null);
                    }
                    serialNumber = device.SerialNumber;
                }

                // Sends the callback to the device's channel and returns the serial number so the
                // caller knows which device was targeted.
                this.ExecuteCallbackOnDevice(serialNumber, callbackUpdate);
                return serialNumber;
            }
            catch (ToolControlException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.General, ConditionLocations.Mediator_RequestDeviceUpdater));
            }
        }

        public void ProcessToolStatusChangeRequestsForNotifications(List<WcfEventLog> logs)
        {
            // Only locations whose devices are online right now are passed, so the notification
            // filter can take the current connection state into account.
            mNotificationsMgr.FilterStatusChangeRequests(logs, mDeviceList.LocationIdsOnline);
        }

        public void FileReceived(WcfFileTransferRequest fileInfo, IEnumerable<string> fileList)
        {
            // Called after a push completes. Only some types need follow-up; the listed
            // pass-through types do nothing, and any type not listed throws
            // NotImplementedException.
            switch (fileInfo.Type)
            {
                case FileTypes.DatabaseBackup:
                case FileTypes.DatabaseRetention:
                case FileTypes.DatabaseMasterCopy:
                case FileTypes.DatabaseMigrationCopy:
                case FileTypes.ToolConfigBackup:
                    // A database backup was completed - notify the admins
                    SendCallbacksToAllAdmins(new[] { new FileTransferCompleteCallback(fileInfo) });
                    break;
                case FileTypes.DeviceSoftware:
                    {
                        // a device software file has been uploaded to the server - save this information in the device software table
                        mDeviceList.SendPendingUpdatesToDevice(fileInfo.SerialNumber);
                    }
                    break;
                case FileTypes.UploadCustomSound:
                    {
                        // file upload of custom sound complete
                        // store proper event log information
                        var eventLogs = new List<WcfEventLog>();
                        using (var conn = DalFactory.GetDbConnection(DbConnectionString))
                        {
                            conn.Open();
                            var eventLogDb = new EventLogDb(conn, true);
                            // Every sound file in one upload gets the same timestamp. Each log is
                            // written to the database before the single admin callback is sent.
                            var nowUtc = DateTime.UtcNow;
                            foreach (var soundFile in fileList)
                            {
                                var eventLog = ToolControlSystem.EventLog.Events.SystemLogBuilder.CustomSoundFileUploaded(nowUtc, fileInfo.TypeIndex, soundFile);
                                eventLogs.Add(eventLog);
                                eventLogDb.AddEventLog(eventLog);
                            }
                        }

                        // notify admins with event log information
                        SendCallbacksToAllAdmins(new[] { new EventLogsUpdateCallback(eventLogs.ToArray()) });
                    }
                    break;
                case FileTypes.UploadAttachment:
                    (fileInfo as WcfAttachmentPushRequest).UpdateAttachmentInfoFile(this);
                    break;
                case FileTypes.ToolErrorLogs:
                case FileTypes.VersionInfo:
                case FileTypes.StandardLogs:
                case FileTypes.InventoryInfo:
                case FileTypes.ServicePreferences:
                case FileTypes.Reports:
                case FileTypes.ToolConfigFile:
                case FileTypes.GenericDeviceFile:
                case FileTypes.ServiceLogs:
                case FileTypes.ToolDiagnostics:
                case FileTypes.ToolImages:
                case FileTypes.ProfileImages:
                case FileTypes.LicenseFile:
                case FileTypes.ReportTemplate:
                case FileTypes.ExportData:
                case FileTypes.ImportData:
                case FileTypes.CalibrationCertificates:
                case FileTypes.DownloadCustomSound:
                case FileTypes.DownloadAttachment:
                case FileTypes.ScheduledReportOutput:
                case FileTypes.DeviceSoftwareInfo:
                case FileTypes.ToolConfigRestore:
                case FileTypes.DatabaseRestore:
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        private void FileTransferFolderCleanup()
        {
            try
            {
                // Walks the temporary folder and its subfolders. A missing folder means nothing is
                // done.
                if (Directory.Exists(FileTypesLocator.TemporaryFileDir))
                {
                    foreach (var file in Directory.GetFiles(FileTypesLocator.TemporaryFileDir, "*.*", System.IO.SearchOption.AllDirectories))
                    {
                        try
                        {
                            // Compares creation time in UTC, so a file is deleted once it is more
                            // than 24 hours old.
                            if (File.GetCreationTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                            {
                                Log.Write("Removing file {0}", file);
                                File.Delete(file);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write(Log.Type.Critical, $"Failed during temporary file transfer cleanup of file {file}: {e}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        public Stream PullFile(WcfFileTransferRequest fileInfo)
        {
            try
            {
                // The caller owns and must close the returned stream. Only the exception types
                // below are converted to condition codes; others propagate as thrown.
                return FileGetterFactory.GetFileStream(fileInfo, mServicePreferences);
            }
            catch (ArgumentException ae)
            {
                // Could reflect a downgrade scenario
                Log.Write(Log.Type.Critical, ae.Message);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ReconnectInFileTransfer, ConditionLocations.Mediator_PullFile));
            }
            catch (IOException e)
            {
                throw StreamIOExceptionWrapper(e, ConditionLocations.Mediator_PullFile);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Write(e);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceFileTransferFailCodeAccess, ConditionLocations.Mediator_PullFile));
            }
        }

        public void PushFile(Stream data, WcfFileTransferRequest fileInfo)
        {
            try
            {
                // The receiver reads the whole stream before FileReceived runs, so follow-up
                // actions see the extracted file list only after a complete push.
                var receiver = FileReceiverFactory.FileReceiverCreate(fileInfo, mServicePreferences);
                receiver.Push(data);
                FileReceived(fileInfo, receiver.ExtractedFileList);
            }
            catch (ArgumentException ae)
            {
                // Could reflect a downgrade scenario
                Log.Write(Log.Type.Critical, ae.Message);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ReconnectInFileTransfer, ConditionLocations.Mediator_PushFile));
            }
            catch (TimeoutException te)
            {
                Log.Write(te);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.NetworkTimeOut, ConditionLocations.Mediator_PushFile));
            }
            catch (IOException e)
            {
                throw StreamIOExceptionWrapper(e, ConditionLocations.Mediator_PushFile);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Write(e);
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceFileTransferFailCodeAccess, ConditionLocations.Mediator_PushFile));
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so each caller can write throw and keep
        /// its own control flow.
        /// </summary>
        private ToolControlException StreamIOExceptionWrapper(IOException e, ConditionLocations location)
        {
            // Missing files and folders, and paths that are too long, log only the message. Any
            // other I/O error logs the full exception with a general I/O condition code.
            if (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                Log.Write(e.Message);
                return new ToolControlException(
                    new ConditionInfo(ConditionCodes.GeneralFileTransferFailCodeFileNotFound, location));
            }
            if (e is PathTooLongException)
            {
                Log.Write(e.Message);
                return new ToolControlException(new ConditionInfo(ConditionCodes.ServiceFileTransferFailCodePath,
                                                                  location));
            }

            Log.Write(e);
            return new ToolControlException(
                new ConditionInfo(ConditionCodes.ServiceFileTransferFailCodeIoException, location));
        }
    }
}
