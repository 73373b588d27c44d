/*
 * Runs the whole join of a device to a remote service on a BackgroundWorker thread, reporting
 * progress by group id and message. OnDoWork hands JoinService to the service wrapper, and maps a
 * cancel result to a cancelled worker and other failures to DoWorkErrorHandler. JoinService
 * connects, sends the join request, opens a stream channel, checks the software version, gets
 * tokens and the license, and asks the user whether to restore a backup. That answer arrives
 * through a chain of dialog callbacks that set mIsRestore and mDeactivateBackup and release a wait
 * handle. It then either restores files and database from the backup or merges device data, and
 * finally stores the device key and connection info. Subclasses supply the connector, the kit
 * handler and the time syncer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.ServiceModel.Channels;
using System.Threading;
using System.Transactions;
using Common;
using Database;
using Database.Getters;
using Database.Update;
using GuiShared.FileManagement;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Enums = ToolControlSystem.Enums;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Makes Visual Studio open this BackgroundWorker subclass in code view instead of the
    /// component designer.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public abstract class AbstractJoinServiceBGW : System.ComponentModel.BackgroundWorker
    {
        /// <summary>
        /// These values go out as the percentProgress argument of ReportProgress, so a
        /// ProgressChanged handler gets a group id rather than a percentage: Connecting is 1,
        /// Synchronizing 2 and StopMessages 3.
        /// </summary>
        public enum ReportProgressGroupingIds
        {
            Connecting = 1,
            Synchronizing,
            StopMessages,
        }

        /// <summary>
        /// Each polling loop waits on this handle for up to one second between cancellation checks;
        /// in this class it only serves as that timed pause.
        /// </summary>
        private readonly AutoResetEvent mCallbackWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set by the scrap-backup dialog answer and passed to the merge sync; it stays false
        /// unless the user agrees to scrap the backup.
        /// </summary>
        private bool mDeactivateBackup = false;

        protected IDeviceInfoBase mInfo;
        protected JoinServiceInfo mJoinInfo;
        /// <summary>
        /// Reply to JoinServiceStart; it supplies the streaming port, device token, backup
        /// availability, joining location and joining serial number to the later steps.
        /// </summary>
        protected WcfDeviceJoinServiceInfo mServiceJoinResponseInfo;
        /// <summary>
        /// Starts as the serial passed to the constructor; a merge replaces it with the serial the
        /// service reports, and the recovery file written at the end uses the replaced value.
        /// </summary>
        protected string mDeviceSerialNumber;
        private DeviceServiceConnectionManager mConnectionManager;
        private IDeviceServiceConnector mServiceConnector;
        /// <summary>
        /// When true, the join stops after the version check and asks for an application restart
        /// instead of finishing.
        /// </summary>
        private readonly bool mRestartRequired;
        /// <summary>
        /// Created once the join reply gives the streaming port; the license, update, backup file
        /// and device key downloads all go through it.
        /// </summary>
        private IFileStreamService mStreamService;
        /// <summary>
        /// Set only by OnBackupRestoreResponse, before the proceed handle is released, so
        /// JoinService reads the user's choice after its wait.
        /// </summary>
        private bool mIsRestore;

        /// <summary>
        /// Called once at the start of JoinService; the result also builds the stream channel
        /// factory.
        /// </summary>
        protected abstract IDeviceServiceConnector CreateServiceConnector();

        /// <summary>
        /// Called only on the merge path, once per SyncDeviceDataWithService call.
        /// </summary>
        protected abstract IJoinServiceKitHandler CreateKitHandler();
        protected abstract IServiceTimeSyncer CreateTimeSyncer();

        /// <summary>
        /// Enables progress reports and cancellation, which Report and the polling loops rely on.
        /// </summary>
        protected AbstractJoinServiceBGW(IDeviceInfoBase info, string deviceSerialNumber, JoinServiceInfo joinInfo, bool restartRequired)
        {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            mJoinInfo = joinInfo;
            mDeviceSerialNumber = deviceSerialNumber;
            mInfo = info;
            mRestartRequired = restartRequired;
        }

        /// <summary>
        /// A failure while disposing the connection manager is logged and swallowed, so
        /// base.Dispose still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                mConnectionManager?.Dispose();
                mConnectionManager = null;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            base.Dispose(disposing);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // throwIfNoInterface is false, so failures come back as a condition plus an optional
            // exception instead of being thrown here.
            var condInfo = mInfo.ServiceWrapper.TryServiceOp(Enums.ConditionLocations.JoinServerServiceTask, JoinService, out var tce, throwIfNoInterface: false);
            if (condInfo.Condition == Enums.ConditionCodes.MethodCancelled)
            {
                // A MethodCancelled result, such as the one JoinService throws when the user
                // cancels the backup prompt, marks the worker as cancelled instead of failed.
                e.Cancel = true;
            }
            else if (condInfo.Condition != Enums.ConditionCodes.NoError)
            {
                // When the wrapper gives no exception, one is built from the condition so the
                // handler always gets a non-null ToolControlException.
                DoWorkErrorHandler(tce ?? new ToolControlException(condInfo));
            }
        }

        /// <summary>
        /// The default rethrows, which makes BackgroundWorker hand the exception to
        /// RunWorkerCompleted as its Error; overrides can handle it differently.
        /// </summary>
        protected virtual void DoWorkErrorHandler(ToolControlException tce)
        {
            throw tce;
        }

        protected virtual bool IsRestore => mIsRestore;

        protected void Report(ReportProgressGroupingIds group, string message)
        {
            // The group id travels as the progress percentage and the message as UserState; a null
            // message is sent as-is.
            ReportProgress((int)group, message);

            //Because we don't want the user input thread to starve us during the processing we need to have the sharp switch to our thread actually happen
            //this Thread.Sleep(100) will do that.
            Thread.Sleep(100);
        }

        private void JoinService()
        {
            // The connector must exist before the connection manager is built and before the
            // stream channel factory is made from it below.
            mServiceConnector = CreateServiceConnector();
            mConnectionManager = new DeviceServiceConnectionManager(mDeviceSerialNumber, mJoinInfo.ServiceConnectionParams, mInfo, mServiceConnector, CreateTimeSyncer());

            // On a first pass mIsRestore is still false, so only an override of IsRestore can show
            // the restore wording here.
            if (IsRestore)
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting + ": " + GUIStrings.Restore);
            }
            else
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting);
            }

            // The service interface is cast to IChannel, so the object returned by the connection
            // manager must implement both; the join request is only sent after the open completes.
            var clientService = mConnectionManager.GetServiceInterface();
            ConnectToServiceAsync((IChannel)clientService);

            // Everything after this point depends on this reply, so a failure here ends the join
            // before any local state is changed.
            mServiceJoinResponseInfo = JoinServiceInitiate(clientService);
            Log.Write(mServiceJoinResponseInfo.LogInfo());

            // The streaming port comes from the join reply, so the stream channel can't be created
            // earlier.
            mStreamService = mServiceConnector.MakeStreamChannelFactory(mJoinInfo.ServiceConnectionParams, mServiceJoinResponseInfo.ConnectionInfo.StreamingPort).CreateChannel();
            // When the versions differ this call never returns normally; it ends by throwing
            // either a restart request or a failure.
            HandleSoftwareCompatibility(mServiceJoinResponseInfo);
            mInfo.UserDefinedFieldCache?.RefreshCache();

            // The credentials are stored and the restart overlay is launched before the throw, so
            // the join can resume after the application restarts.
            if (mRestartRequired)
            {
                RestartToLeaveOldService();
                throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.InitiateRequiredAppRestart, Enums.ConditionLocations.JoinService));
            }

            // The stream token lands in mInfo.StreamToken, which the license, backup file and
            // device key downloads read when they build StreamingInfoBasic.
            GetStreamingToken(clientService);
            // A false result covers both a null license and any exception other than
            // UnauthorizedAccessException, which DownloadLicenseFile turns into a
            // permission-denied error.
            if (!DownloadLicenseFile())
            {
                throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.JoinActionFailedLicense, Enums.ConditionLocations.JoinService));
            }

            // The cancel callback sets this captured flag, which is read after the wait below.
            var cancelled = false;

            var proceedEvent = new ManualResetEvent(false);
            ProcessServiceResponse(() => { cancelled = true; }, proceedEvent);
            // Blocks the worker with no timeout and without checking CancellationPending; it
            // returns only when one of the ProcessServiceResponse paths or dialog callbacks sets
            // the handle.
            proceedEvent.WaitOne();
            if (cancelled)
            {
                throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.MethodCancelled, Enums.ConditionLocations.JoinServerServiceTask));
            }

            // The local device key is deleted here, after the restore or merge choice, and
            // downloaded again from the service near the end of JoinService. A failure between
            // these two points leaves the device without a key.
            DeviceKeyGetter.Delete();

            // Runs only after the user's choice, so a cancelled join leaves the stored device
            // token unchanged.
            TokenHandshake(clientService);

            // Fetched once and used by both the restore and the merge branch.
            var serviceInfo = clientService.GetServiceInfo();

            if (IsRestore)
            {
                Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Synchronization + ": " + GUIStrings.Restore);
                DownloadFromServiceBackup(serviceInfo);
                // A null message under the same group lets the progress handler clear the
                // synchronizing text.
                Report(ReportProgressGroupingIds.Synchronizing, null);
            }
            else
            {
                Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Synchronization);
                // Merge order: database sync first, then the pending update markers, then the
                // backup file requests, all in the same local database.
                SyncDeviceDataWithService(clientService, serviceInfo);
                AddPendingUpdateForAsyncDataTransfer();
                AddFileTransferRequestsForBackups();
                Report(ReportProgressGroupingIds.Synchronizing, null);
            }

            // Reads mInfo.StreamToken obtained earlier; this download restores the key removed by
            // DeviceKeyGetter.Delete.
            DeviceKeyGetter.DownloadFromService(new StreamingInfoBasic(mStreamService, mInfo.StreamToken));
            // Runs after the key download, so the connection info is saved only once the earlier
            // steps have succeeded.
            StoreServiceInfoAfterConnect();
            ClearMacAddresses();
        }

        /// <summary>
        /// Every path must end by setting proceedEvent, or JoinService stays blocked. Auto recovery
        /// restores without asking when a backup exists and cancels when none does. A backup at a
        /// location that supports the merge option opens the Yes/No/Cancel dialog. Every other case
        /// proceeds straight to a merge.
        /// </summary>
        private void ProcessServiceResponse(Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (mJoinInfo.IsAutoDbRecoveryMode)
            {
                if (mServiceJoinResponseInfo.BackupIsAvailable)
                {
                    // The last argument marks the restore as automatic, which changes the progress
                    // text to the recovery wording.
                    OnBackupRestoreResponse(true, cancelCallback, proceedEvent, true);
                }
                else
                {
                    Report(ReportProgressGroupingIds.Connecting, GUIStrings.BackupNotFound);
                    // Cancelling before setting the handle means JoinService sees cancelled as
                    // true once its wait returns.
                    cancelCallback?.Invoke();
                    proceedEvent.Set();
                }
            }
            else if (mServiceJoinResponseInfo.BackupIsAvailable
                     && mInfo.DeviceLocation.LocationType.SupportsServiceJoinMergeOption())
            {
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.DeviceBackupAvailable);
                // Yes restores, No starts the scrap and leave-active prompts, and Cancel ends the
                // join; each option finishes by setting proceedEvent, directly or through a later
                // callback.
                var responseOptions = new List<ScreenObjectSelectorDisplay>
                      {
                          new ScreenObjectSelectorDisplay(
                            GUIStrings.Yes,
                            () => OnBackupRestoreResponse(true, cancelCallback, proceedEvent, false),
                            mInfo),
                          new ScreenObjectSelectorDisplay(
                            GUIStrings.No,
                            () => OnBackupRestoreResponse(false, cancelCallback, proceedEvent, false),
                            mInfo),
                          new ScreenObjectSelectorDisplay(
                            GUIStrings.Cancel,
                            () =>
                            {
                                cancelCallback?.Invoke();
                                proceedEvent.Set();
                            },
                            mInfo),
                      };

                new DialogMultiButtonVM(
                    mInfo,
                    GUIStrings.ServiceJoinBackupAvailablePrompt,
                    responseOptions)
                    .Launch();
            }
            else
            {
                // No backup, or a location without the merge option, means a merge with
                // mDeactivateBackup still false.
                Report(ReportProgressGroupingIds.Connecting, GUIStrings.ServiceJoinAccepted);
                proceedEvent.Set();
            }
        }

        /// <summary>
        /// Yes sets mIsRestore before releasing JoinService; No opens the scrap prompt and leaves
        /// the handle unset until that chain ends.
        /// </summary>
        private void OnBackupRestoreResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent, bool wasAutoAcceptedByRestore)
        {
            if (response)
            {
                mIsRestore = true;
                Report(ReportProgressGroupingIds.Connecting,
                       GUIStrings.ServiceJoinAccepted + "\n" +
                       (wasAutoAcceptedByRestore ? GUIStrings.AttemptingRecovery : GUIStrings.UserSelected) + ": " +
                       GUIStrings.Restore + " " +
                       GUIStrings.Backup);
                proceedEvent.Set();
            }
            else
            {
                new DialogOverlayVM(GUIStrings.ServiceJoinBackupScrapPrompt,
                                    mInfo,
                                    result => OnBackupScrapResponse(result, cancelCallback, proceedEvent),
                                    GUIStrings.Yes,
                                    GUIStrings.No)
                    .Launch();
            }
        }

        /// <summary>
        /// Yes means merge and scrap the backup; No asks whether to leave the backup active.
        /// </summary>
        private void OnBackupScrapResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (response)
            {
                Report(ReportProgressGroupingIds.Connecting,
                       GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" +
                       GUIStrings.UserSelected + ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.ScrapPreviousTools);
                // Written before the handle is set, so SyncDeviceDataWithService passes true for
                // this choice.
                mDeactivateBackup = true;
                proceedEvent.Set();
            }
            else
            {
                mDeactivateBackup = false;
                new DialogOverlayVM(GUIStrings.ServiceJoinBackupLeaveActivePrompt,
                                    mInfo,
                                    result => OnBackupLeaveActiveResponse(result, cancelCallback, proceedEvent))
                    .Launch();
            }
        }

        /// <summary>
        /// Yes merges and keeps the backup active, with mDeactivateBackup false; No cancels the
        /// join, which JoinService turns into MethodCancelled.
        /// </summary>
        private void OnBackupLeaveActiveResponse(bool response, Action cancelCallback, ManualResetEvent proceedEvent)
        {
            if (response)
            {
                Report(ReportProgressGroupingIds.Connecting,
                       GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" +
                       GUIStrings.UserSelected + ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.PreservePreviousTools);
            }
            else
            {
                Report(ReportProgressGroupingIds.Connecting,
                       GUIStrings.ServiceJoinAccepted + ": " + GUIStrings.DeviceBackupAvailable + "\n" +
                       GUIStrings.UserSelected + ": " + GUIStrings.No + " " + GUIStrings.Restore + ", " + GUIStrings.Cancel);
                cancelCallback.Invoke();
            }

            // Set after either answer, so the worker always resumes once this last prompt is
            // answered.
            proceedEvent.Set();
        }

        /// <summary>
        /// Opens the channel asynchronously so the worker can check CancellationPending about once
        /// per second while it waits.
        /// </summary>
        private void ConnectToServiceAsync(IChannel serviceChannel)
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.Connecting);
            var connectCompletedEvent = serviceChannel.BeginOpen(null, null);
            while (!connectCompletedEvent.IsCompleted)
            {
                if (CancellationPending)
                {
                    Log.Write(Log.Type.Error, "User cancelled join service process");
                    // Cancelling here throws out of JoinService before any join request is sent.
                    throw new OperationCanceledException("User cancelled operation");
                }

                mCallbackWaitHandle.WaitOne(1000);
            }

            // EndOpen finishes the asynchronous open and raises any error from it on this thread.
            serviceChannel.EndOpen(connectCompletedEvent);
        }

        /// <summary>
        /// The device's version string goes with the request. A badge login sends the badge
        /// credential and no hashed login; every other type sends the user name and the hashed
        /// login.
        /// </summary>
        private WcfDeviceJoinServiceInfo JoinServiceInitiate(IDeviceService serviceInterface)
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.JoinRequest);
            return serviceInterface.JoinServiceStart(mDeviceSerialNumber,
                                                     "9.18.1.0403",
                                                     (int)mJoinInfo.CredentialType,
                                                     mJoinInfo.CredentialType == AuthenticationCredentialTypes.Badge
                                                         ? mJoinInfo.BadgeCredential
                                                         : mJoinInfo.UserNameCredential,
                                                     mJoinInfo.CredentialType == AuthenticationCredentialTypes.Badge
                                                         ? null
                                                         : mJoinInfo.HashedUserLogin);
        }

        /// <summary>
        /// Equal version strings only log; any difference runs the compatibility check, and if that
        /// passes, saves the credentials and starts the update download, which always ends the join
        /// with an exception.
        /// </summary>
        private void HandleSoftwareCompatibility(WcfDeviceJoinServiceInfo serviceJoinResponse)
        {
            if (serviceJoinResponse.ConnectionInfo.SoftwareVersion == "9.18.1.0403")
            {
                Common.Log.Write("Software version " + "9.18.1.0403" + " matches service");
            }
            else
            {
                Common.Log.Write("Service software version " + serviceJoinResponse.ConnectionInfo.SoftwareVersion + " does not match device version " + "9.18.1.0403");
                var updateCheckResult = UpdateFileGetter.CheckForUpdateCompatibility("9.18.1.0403", serviceJoinResponse.ConnectionInfo.SoftwareVersion, mInfo);
                // A null result counts as compatible; only a non-null result with an error
                // condition stops the join here.
                if (updateCheckResult != null
                    && updateCheckResult.Condition != Enums.ConditionCodes.NoError)
                {
                    throw new ToolControlException(updateCheckResult);
                }

                // The credentials are saved before the download so the join can resume after the
                // restart the update leads to.
                StoreCredentialsForRestart();
                DownloadSoftwareUpdate(serviceJoinResponse.ConnectionInfo.SoftwareVersion);
            }
        }

        /// <summary>
        /// The credentials are stored first so they are in the database before the restart overlay
        /// is shown.
        /// </summary>
        private void RestartToLeaveOldService()
        {
            Common.Log.Write("Initiating required restart");
            StoreCredentialsForRestart();
            new MessageOverlayVM(GUIStrings.RestartRequiredAutoResume, mInfo, OnRequiredRestartAcknowledged)
                .Launch();
        }

        private void OnRequiredRestartAcknowledged()
        {
            Common.Log.Write("User input");
            // Publishing this event after the user acknowledges the overlay starts the window
            // reinitialization that resumes the join.
            mInfo.EventManager.GetEvent<GuiShared.Events.WindowReinitializeRequestEvent>()
                 .Publish(new GuiShared.Events.ReinitCustomInfo());
        }

        /// <summary>
        /// if this code changes also update GetService.JoinServiceTask.cs OnComplete() method otherwise when restarting we will fail to resume join process
        /// </summary>
        protected virtual void StoreCredentialsForRestart()
        {
            Common.Log.Write("Saving join info to database to resume after software update or required restart");
            // The connection opens inside the TransactionScope, so it enlists in the ambient
            // transaction; without scope.Complete() the write is rolled back when the scope is
            // disposed.
            using (var scope = new TransactionScope())
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                DeviceServiceResumeJoin.StoreCredentialsForRestart(mJoinInfo, connection);
                scope.Complete();
            }
            Common.Log.Write("DONE Saving join info to database to resume after software update or required restart");
        }

        /// <summary>
        /// The token is written to the database first, then confirmed with the service, then set in
        /// memory; if the service call throws, the database holds the new token but the in-memory
        /// parameter does not.
        /// </summary>
        private void TokenHandshake(IDeviceService serviceChannel)
        {
            Log.Write("Storing device token");
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                new DeviceParametersDb(connection).UpdateSingleParameter(Enums.ParameterNamesDevice.DeviceTokenString, mServiceJoinResponseInfo.DeviceToken, null);
            }

            Log.Write("Calling service to confirm token storage");
            serviceChannel.JwtTokenAuthenticate(mServiceJoinResponseInfo.DeviceToken);
            mInfo.DeviceParameters.DeviceTokenString = mServiceJoinResponseInfo.DeviceToken;
            Log.Write("Token handshake completed");
        }

        private void GetStreamingToken(IDeviceService serviceChannel)
        {
            Log.Write("Requesting stream token");
            // JoinService calls this before the license download because every later
            // StreamingInfoBasic reads this token.
            mInfo.StreamToken = serviceChannel.StreamTokenRequest();
            Log.Write("Stream token received");
        }

        protected virtual void StoreServiceInfoAfterConnect()
        {
            Common.Log.Write("Saving connection info to database");
            // The database write is transactional and any failure propagates; the recovery file
            // write below is separate and only logged on failure.
            using (var scope = new TransactionScope())
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                DeviceServiceResumeJoin.StoreCredentialsForConnect(mJoinInfo, connection);
                scope.Complete();
            }
            Common.Log.Write("DONE Saving connection info to database");

            Common.Log.Write("Saving connection info to recovery file");
            try
            {
                new DeviceRecoveryInfo(mDeviceSerialNumber, mJoinInfo.ServiceConnectionParams).WriteToFile();
                Common.Log.Write("DONE Saving connection info to recovery file");
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
            }
        }

        /// <summary>
        /// Queues pending updates for the joining location: one Database1 entry, plus, where the
        /// location has compartments, a CompartmentInfo entry numbered -2 and one per compartment.
        /// With three compartments that makes 1 + 1 + 3 = 5 entries.
        /// </summary>
        protected virtual void AddPendingUpdateForAsyncDataTransfer()
        {
            Common.Log.Write("Adding PendingUpdate for async data transfers");
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Synchronization + ": " + GUIStrings.DeviceInfo);
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                var updateDb = new DeviceParametersDb(connection);
                // The device parameters get their own pending update marker before the list below
                // is written.
                updateDb.AddPendingUpdate();

                var pendingUpdates = new List<WcfPendingUpdate>
                                     {
                                         new WcfPendingUpdate
                                             {
                                                 TimeUpdated = DateTime.UtcNow,
                                                 LocationId = mServiceJoinResponseInfo.JoiningLocationId,
                                                 //No Hash For Device
                                                 UpdateType = Enums.PendingUpdateTypes.Database1
                                                 //We do not require a file update of the service db here because it's done in the join process.
                                             },
                                     };

                if (mInfo.DeviceLocation.LocationType.HasCompartments())
                {
                    pendingUpdates.Add(new WcfPendingUpdate(Enums.PendingUpdateTypes.CompartmentInfo, -2, DateTime.UtcNow)
                                       {
                                           //No Hash For Device
                                           LocationId = mServiceJoinResponseInfo.JoiningLocationId
                                       });

                    var getter = new WcfCompartmentGetter(connection);
                    var compartments = getter.GetAll();
                    foreach (var compartment in compartments)
                    {
                        pendingUpdates.Add(new WcfPendingUpdate(Enums.PendingUpdateTypes.CompartmentInfo, compartment.CompartmentNumber, DateTime.UtcNow)
                                           {
                                               //No Hash For Device
                                               LocationId = mServiceJoinResponseInfo.JoiningLocationId
                                           });
                    }
                }

                // The list is written in a single call with one shared timestamp.
                new PendingUpdateDb(connection).UpdateForDevice(pendingUpdates, DateTime.UtcNow);
            }

            Common.Log.Write("DONE");
        }

        /// <summary>
        /// Queues a transfer request for every file type the hardware config backs up. A
        /// drawer-indexed type gets 14 requests with TypeIndex 1 through 14 and any other type one
        /// request with TypeIndex 0, so two types with one drawer-indexed give 15 requests.
        /// </summary>
        protected virtual void AddFileTransferRequestsForBackups()
        {
            Common.Log.Write("START");
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Backup + ": " + GUIStrings.Files);
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                var fileXfrReqDb = new FileTransferRequestDb(connection);
                ((Enums.FileTypes[])Enum.GetValues(typeof(Enums.FileTypes)))
                .Where(t => t.IsBackedUpFromDevice(mInfo.DeviceParameters.HardwareConfig))
                .ToList()
                .ForEach(
                    t =>
                    {
                        if (t.IsDrawerIndexed())
                        {
                            for (var i = 1; i <= 14; ++i)
                            {
                                fileXfrReqDb.Add(new WcfFileTransferRequest
                                                 {
                                                     Type = t,
                                                     SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                     TypeIndex = i,
                                                 });
                            }
                        }
                        else
                        {
                            fileXfrReqDb.Add(new WcfFileTransferRequest
                                             {
                                                 Type = t,
                                                 SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                 TypeIndex = 0,
                                             });
                        }
                    });
            }

            Common.Log.Write("DONE");
        }

        /// <summary>
        /// The download runs as a background task that sets downloadResult to an error condition or
        /// to NoError; the worker polls it each second. This method never returns normally:
        /// accepting the update throws a restart request, and declining, failing or cancelling
        /// throws too.
        /// </summary>
        private void DownloadSoftwareUpdate(string newSoftwareVersion)
        {
            Report(ReportProgressGroupingIds.StopMessages, GUIStrings.Downloading + ": " + GUIStrings.SoftwareUpdate + " (" + newSoftwareVersion + ")");

            Common.Log.Write("Downloading software update " + newSoftwareVersion);

            ConditionInfo downloadResult = null;
            // The error callback and the success path each assign downloadResult, which ends the
            // polling loop below.
            ErrorHandlerFactory.BackgroundTaskWithErrorCallback(Enums.ConditionLocations.FileTransferClient, e => { downloadResult = e; },
                                                                () =>
                                                                {
                                                                    new UpdateFileGetter(mInfo.ApplicationType.GetUpdateFileType(),
                                                                                         new StreamingInfoBasic(mStreamService, mInfo.StreamToken))
                                                                        .Execute();
                                                                    downloadResult = new ConditionInfo(Enums.ConditionCodes.NoError, Enums.ConditionLocations.FileTransferClient, null);
                                                                });

            while (downloadResult == null)
            {
                if (CancellationPending)
                {
                    Common.Log.Write(Common.Log.Type.Error, "User cancelled join service process");
                    throw new OperationCanceledException("User cancelled operation");
                }

                mCallbackWaitHandle.WaitOne(1000);
            }

            if (downloadResult.Condition != Enums.ConditionCodes.NoError)
            {
                throw new ToolControlException(downloadResult);
            }

            Report(ReportProgressGroupingIds.StopMessages, GUIStrings.Downloading + ": " + GUIStrings.SoftwareUpdate + " (" + newSoftwareVersion + ") " + GUIStrings.Complete);
            bool? updateAccepted = null;
            // The format string gets the device's version and the new version as its two
            // arguments.
            new DialogOverlayVM(string.Format(GUIStrings.VerifySoftwareUpdate, "9.18.1.0403", newSoftwareVersion),
                                mInfo,
                                (response)=>
                                {
                                    if (response)
                                    {
                                        Common.Log.Write("Update accepted");
                                        // Accepting publishes a shutdown request carrying the new
                                        // version and the update file type before the restart
                                        // condition is thrown below.
                                        mInfo.EventManager.GetEvent<Events.ShutdownRequestEvent>()
                                            .Publish(new ShutdownRequestInfo("Join Service", newSoftwareVersion, mInfo.ApplicationType.GetUpdateFileType()));
                                    }
                                    else
                                    {
                                        Common.Log.Write("Update NOT accepted, will let process continue to failure");
                                    }

                                    // Set in both branches so the polling loop below always ends
                                    // once the dialog is answered.
                                    updateAccepted = response;
                                }).Launch();

            while (!updateAccepted.HasValue)
            {
                if (CancellationPending)
                {
                    Common.Log.Write(Common.Log.Type.Error, "User cancelled join service process");
                    throw new OperationCanceledException("User cancelled operation");
                }

                mCallbackWaitHandle.WaitOne(1000);
            }

            if (updateAccepted.Value)
            {
                throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.InitiateRequiredAppRestart, Enums.ConditionLocations.JoinService));
            }

            Report(ReportProgressGroupingIds.StopMessages, GUIStrings.Downloading + ": " + GUIStrings.SoftwareUpdate + " (" + newSoftwareVersion + ") " + GUIStrings.Cancelled);
            // Declining ends the join with a localized message instead of a restart request.
            throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.LocalizedMessageBox, Enums.ConditionLocations.SoftwareUpdateDownload, GUIStrings.SoftwareUpdate + ": " + GUIStrings.Cancelled));
        }

        private bool DownloadLicenseFile()
        {
            Report(ReportProgressGroupingIds.Connecting, GUIStrings.License + ": " + GUIStrings.Downloading);
            try
            {
                // Any non-null license from the service counts as success.
                return new LicenseGetter(new StreamingInfoBasic(mStreamService, mInfo.StreamToken), mInfo.GuiType).ForceGetFromService() != null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Write(ex);
                // Permission errors become a specific join failure instead of the generic license
                // failure reported by JoinService.
                throw new ToolControlException(new ConditionInfo(Enums.ConditionCodes.JoinActionFailedPermissionDenied, Enums.ConditionLocations.JoinService));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return false;
        }

        /// <summary>
        /// The backup files are downloaded before the database restore starts.
        /// </summary>
        private void DownloadFromServiceBackup(WcfServiceInfo serviceInfo)
        {
            DownloadFilesFromBackup(mStreamService);
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Database);

            //If an exception were to occur while we are in the middle of scrapping we could incorrectly UDF information in the config's definition type.
            //In order to prevent this and give auto db recovery a chance to succeed we refresh cache after every exception.

            //It is important that the refresh of the cache not happen concurrently with connections from other threads
            //which is why we have lumped it in with the service op.
            try
            {
                // The restore runs in one transaction with a five-minute timeout; any exception
                // leaves the scope uncompleted, so the database changes roll back.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromMinutes(5)))
                {
                    using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        connection.Open();
                        JoinServiceOperations.SyncDatabaseWithServiceBackupMode(connection, mServiceJoinResponseInfo, mDeviceSerialNumber, mStreamService,
                                                                                mInfo, serviceInfo, Report);
                    }

                    scope.Complete();
                }

            }
            catch (Exception)
            {
                Common.Log.Write("Refreshing user defined field cache after error syncing db");
                mInfo.UserDefinedFieldCache?.RefreshCache();
                throw;
            }
        }

        /// <summary>
        /// Uses the same file type selection and indexing as AddFileTransferRequestsForBackups, but
        /// downloads each file at once with DownloadFromService set instead of queuing a request.
        /// </summary>
        protected virtual void DownloadFilesFromBackup(IFileStreamService streamInterface)
        {
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Restore + ": " + GUIStrings.Files);
            ((Enums.FileTypes[])Enum.GetValues(typeof(Enums.FileTypes)))
                .Where(t => t.IsBackedUpFromDevice(mInfo.DeviceParameters.HardwareConfig))
                .ToList()
                .ForEach(
                    t =>
                    {
                        if (t.IsDrawerIndexed())
                        {
                            for (var i = 1; i <= 14; ++i)
                            {
                                DownloadFileFromBackup(streamInterface,
                                                       new WcfFileTransferRequest
                                                       {
                                                           Type = t,
                                                           SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                           TypeIndex = i,
                                                           DownloadFromService = true,
                                                       });
                            }
                        }
                        else
                        {
                            DownloadFileFromBackup(streamInterface,
                                                   new WcfFileTransferRequest
                                                   {
                                                       Type = t,
                                                       SerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber,
                                                       TypeIndex = 0,
                                                       DownloadFromService = true,
                                                   });
                        }
                    });
        }

        /// <summary>
        /// A FileMissing condition is logged and skipped, so a backup lacking some files still
        /// restores the rest; any other ToolControlException is rethrown, and other exception types
        /// are not caught.
        /// </summary>
        private void DownloadFileFromBackup(IFileStreamService streamInterface, WcfFileTransferRequest fileInfo)
        {
            try
            {
                DeviceFileTransferrer.PerformFileTransferRequest(fileInfo, new StreamingInfoBasic(streamInterface, mInfo.StreamToken));
            }
            catch (ToolControlException tce)
            {
                if (tce.Condition.Condition == Enums.ConditionCodes.FileMissing)
                {
                    Common.Log.Write(Common.Log.Type.Error,
                                     $"{fileInfo.Type} ({fileInfo.TypeIndex}): File does not exist at service");
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Unlike the restore, the merge sync opens no TransactionScope here. It gets the scrap
        /// choice, a new kit handler and Report for progress.
        /// </summary>
        protected virtual void SyncDeviceDataWithService(IDeviceService serviceInterface, WcfServiceInfo serviceInfo)
        {
            Report(ReportProgressGroupingIds.Synchronizing, GUIStrings.Preparing);

            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                JoinServiceOperations.SyncDatabaseWithServiceMergeMode(connection, mServiceJoinResponseInfo, mDeviceSerialNumber,
                                                                       serviceInterface, mStreamService, serviceInfo,
                                                                       mInfo, mDeactivateBackup, Report, CreateKitHandler());
            }

            // Afterwards the serial becomes the one from the join reply when the service supplied
            // one; otherwise the old serial stays.
            mDeviceSerialNumber = mServiceJoinResponseInfo.JoiningSerialNumber ?? mDeviceSerialNumber;
        }

        /// <summary>
        /// Writes the MacAddresses device parameter with a null value as the last step of a
        /// successful join.
        /// </summary>
        private void ClearMacAddresses()
        {
            using (var connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                var dPDb = new Database.Update.DeviceParametersDb(connection);
                var deviceParamters = new List<ToolControlSystem.Wcf.WcfParameter>
                {
                    new ToolControlSystem.Wcf.WcfParameter(ToolControlSystem.Enums.ParameterNamesDevice.MacAddresses,
                        null)
                };

                dPDb.Add(deviceParamters);
            }
        }
    }
}
