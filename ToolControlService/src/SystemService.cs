/*
 * Serves remote admin clients and field devices through one stateful service class. Admins connect
 * and log in, devices join or reconnect with signed tokens, and both then issue reads, updates and
 * file or data streams. Most public operations run through ExecuteRequest, which checks the
 * caller's login state against a flag set, serializes device-bound sessions on a semaphore held by
 * the shared static mediator, and then invokes the request. Session identity lives in instance
 * fields that calls such as AdminLogIn, TokenConnect, JoinServiceStart or LogIn set and later
 * calls read, so call order matters. Writes are packaged as service updater objects and handed to
 * the mediator with the acting employee id.
 */
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.UpdateManagers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ToolControlOperations;
using ToolControlReports;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlService.FileManagement.Attachments;
using ToolControlService.Tokens;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.ServiceInterface;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    public class SystemService : IAdminClientService, IDropOffDeviceService, ToolCribSeatManagement.IToolCribSeat, IDeviceService, IFileStreamService
    {
        /// <summary>
        /// Client address, captured on the first AdminConnect; a non-null value on a later
        /// AdminConnect only produces an "already registered" warning.
        /// </summary>
        private string mIpAddress = null;
        /// <summary>
        /// Service info captured once at construction and reused when serializing outgoing streams
        /// in DbStream and PullSectionReportData.
        /// </summary>
        private WcfServiceInfo mServiceInfo;
        /// <summary>
        /// Non-null only while an attendant holds a seat on a device: set after
        /// SeatAttendantLoginRequest succeeds and cleared by SeatAttendantLogoutRequest. The
        /// session-start and session-complete methods mutate the object it holds.
        /// </summary>
        private EventLogInfo mSeatEventInfo = null;

        /// <summary>
        /// Shared by every instance; the constructors read its Initialized flag, and all database,
        /// updater, callback and file calls in this class go through it.
        /// </summary>
        public static Mediator mMediator;
        public ChannelManager AdminChannel { get; private set; }
        /// <summary>
        /// Optional override for the admin interface; when it is null the Mediator_AdminInterface
        /// property falls back to mMediator.
        /// </summary>
        private static IMediator_AdminInterface mMediator_AdminInterface;

        /// <summary>
        /// Serial number of the connected device. It is set by RegisterConnection or
        /// JoinServiceStart and stays null for admin-only sessions, which makes
        /// GetDeviceIdentifierString return an empty string.
        /// </summary>
        private string mSerialNumber = null;
        private string mDeviceName = null;
        private readonly bool mSimulateDeviceConnections;
        /// <summary>
        /// Device token produced by GenerateDeviceToken and held until JwtTokenAuthenticate
        /// receives the same string back; only then is the token stored in the database.
        /// </summary>
        private string mTempToken = null;

        /// <summary>
        /// The -1 sentinel means no employee is logged in. AdminLogIn, LogIn and JoinServiceStart
        /// set it; AdminLogOut, LogOut and failed logins reset it. ValidateLoggedIn and
        /// ExecuteUpdater both test against -1.
        /// </summary>
        private int mLoggedInEmployeeId = -1;
        /// <summary>
        /// Employee whose seat session is active on the attendant's device, or -1 when no session
        /// is running; SeatSessionStartRequest sets it and SeatSessionCompleteRequest resets it.
        /// </summary>
        private int mSeatSessionEmpId = -1;
        /// <summary>
        /// Inventory location of the connected device, or -1 for sessions without a device. A value
        /// other than -1 satisfies the Device validation flag and makes ExecuteRequest take the
        /// shared semaphore. ExecuteUpdater honours employee overrides only when it is greater than
        /// 0.
        /// </summary>
        private int mLocationId = -1;

        /// <summary>
        /// Employee who joined the device in JoinServiceStart. Besides satisfying the
        /// JoinServiceActive flag, any value other than -1 also puts requests under the shared
        /// semaphore.
        /// </summary>
        private int mDeviceEmployeeId = -1;

        private ChannelManagerDevice mChannel;

        /// <summary>
        /// Refuses to build an instance until the mediator reports it is initialized. Throwing a
        /// typed fault here rejects the channel attempt itself, before any field is set.
        /// </summary>
        public SystemService()
        {
            if (!mMediator.Initialized)
            {
                Common.Log.Write("Blocking channel connection attempt until initialization is complete");
                throw new System.ServiceModel.FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.ServiceNotInitialized, ConditionLocations.Wcf, null)));
            }
            this.mServiceInfo = mMediator.GetAdminConnectionInfo().ServiceInfo;
        }

        /// <summary>
        /// Chains to the default constructor, so the initialization check still runs before the
        /// employee id is preset.
        /// </summary>
        public SystemService(int loggedInEmployeeId) : this()
        {
            this.mLoggedInEmployeeId = loggedInEmployeeId;
        }
        /// <summary>
        /// Only this constructor sets the simulate flag; RegisterConnection later passes it to the
        /// mediator when it registers the device channel.
        /// </summary>
        public SystemService(bool simulateDeviceConnectMode) : this()
        {
            this.mSimulateDeviceConnections = simulateDeviceConnectMode;
        }


        /// <summary>
        /// Neither argument is read. The client address is recorded once per instance, and the
        /// mediator's admin connection info is returned. Validation is None because the client has
        /// not logged in yet.
        /// </summary>
        public WcfAdminConnectionInfo AdminConnect(string id, string softwareVersion)
        {
            return ExecuteRequest(ConditionLocations.AdminConnect, () =>
            {
                if (this.mIpAddress == null)
                {
                    this.mIpAddress = ServiceTools.GetClientIpAddress();
                    Common.Log.Write("Admin connecting from " + this.mIpAddress);
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.Warning, string.Format("Admin {0} id {1} is already registered", this.mIpAddress, this.mLoggedInEmployeeId));
                }
                return mMediator.GetAdminConnectionInfo();
            }, LoggedInValidationTypes.None);
        }

        public AuthenticationResult AdminLogIn(string userName, string password, string newPassword)
        {
            return ExecuteRequest(ConditionLocations.AdminLogIn, () =>
            {
                AuthenticationResult result;
                try
                {
                    // AuthenticateUser writes the employee id straight into the session field
                    // through the out parameter, so a successful call leaves the session logged
                    // in.
                    result = mMediator.AuthenticateUser(userName, password, newPassword, out this.mLoggedInEmployeeId);
                    // An admin channel is registered only on the first successful login of this
                    // instance, and only when the session is not already bound to a device
                    // location.
                    if (result == AuthenticationResult.Success && this.AdminChannel == null && this.mLocationId == -1)
                    {
                        ThreadPool.GetAvailableThreads(out int workerThreads, out int compPortThreads);
                        Common.Log.Write(string.Format("Available threads: worker threads: {0}; compPortThreads: {1}", workerThreads, compPortThreads));
                        this.AdminChannel = mMediator.RegisterAdminChannel();
                    }
                }
                catch (Exception e)
                {
                    // Any exception is treated as a failed login: the id is reset so a partly
                    // written value cannot leave the session logged in, and the client gets
                    // UnknownError instead of a fault.
                    this.mLoggedInEmployeeId = -1;
                    Common.Log.Write(e);
                    result = AuthenticationResult.UnknownError;
                }
                Common.Log.Write(string.Format("Username {0} authentication result {1} id {2} {3}", userName, result, this.mLoggedInEmployeeId, this.GetDeviceIdentifierString()));
                return result;
            }, LoggedInValidationTypes.None);
        }

        /// <summary>
        /// Passing the Employee check already proves the id is not -1, so a caller that is not
        /// logged in gets a ValidationRequired fault rather than -1.
        /// </summary>
        public int AdminLogInCheck()
        {
            return ExecuteRequest(ConditionLocations.AdminLogInCheck, () => this.mLoggedInEmployeeId, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Runs outside ExecuteRequest, so it needs no prior login and never waits on the
        /// semaphore. It clears only the employee id; the admin channel and device fields stay as
        /// they are.
        /// </summary>
        public void AdminLogOut()
        {
            Common.Log.Write(string.Format("Admin {0} id {1} {2} LogOut", this.mIpAddress, mLoggedInEmployeeId, GetDeviceIdentifierString()));
            this.mLoggedInEmployeeId = -1;
        }

        public WcfServiceInfo GetServiceInfo()
        {
            // The request passes for a connected device, or for a device that is still in the join
            // flow where only mDeviceEmployeeId is set.
            return ExecuteRequest(ConditionLocations.SystemGetService, () => mMediator.GetAdminConnectionInfo().ServiceInfo, LoggedInValidationTypes.Device | LoggedInValidationTypes.JoinServiceActive);
        }

        public string StreamTokenRequest()
        {
            return ExecuteRequest(ConditionLocations.StreamTokenRequest, () =>
            {
                // At least one identity is needed before a token is issued. A device session is
                // identified by its serial number, and an admin session by its employee id; both
                // are passed to the token manager as they stand.
                if (this.mSerialNumber != null || this.mLoggedInEmployeeId != -1)
                {
                    Common.Log.Write("issuing stream token to " + (this.mSerialNumber ?? this.mLoggedInEmployeeId.ToString()));
                    return new StreamingJwtManager(this.mSerialNumber, this.mLoggedInEmployeeId).Token;
                }
                Common.Log.Write("invalid stream token request");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameters, ConditionLocations.StreamTokenRequest));
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Shared helper for the simple read methods below. It opens a fresh connection for each
        /// call and disposes it when the getter returns, and it requires a logged-in employee. The
        /// getter runs inside ExecuteRequest, so it also waits on the semaphore when the session is
        /// device-bound.
        /// </summary>
        private T DbGetter<T>(Func<DbConnection, T> getter, ConditionLocations location)
        {
            return ExecuteRequest(location, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return getter.Invoke(dbConnection);
                }
            }, LoggedInValidationTypes.Employee);
        }
        public WcfSession GetSessionInfo(int locationID, int sessionID)
        {
            return DbGetter(dbConnection =>
            {
                WcfSession result = new SessionDb(dbConnection).GetFromIndex(locationID, sessionID);
                // A session that is not found comes back as null, and the file list is loaded only
                // for a session that exists.
                result?.LoadAvailableFiles();
                return result;
            }, ConditionLocations.SessionGet);
        }

        public WcfRoi GetRoiInfo(int roiID)
        {
            return DbGetter(dbConnection => new WcfRoiGetter(dbConnection).GetByPrimaryKey(roiID), ConditionLocations.RoiGet);
        }

        public string GetEmployeeToken(WcfEmployeeToken token)
        {
            return DbGetter(dbConnection => new EmployeeJwtManager(new EmployeeTokensDb(dbConnection).GetByEmployeeId(token.EmployeeId)).Token, ConditionLocations.EmployeeGetToken);
        }

        public WcfPersonalTool GetPersonalTool(int id)
        {
            return DbGetter(dbConnection => new WcfPersonalToolGetter(dbConnection).GetByPrimaryKey(id), ConditionLocations.PersonalToolGet);
        }

        public WcfToolInProcess GetToolInProcessByPersonalToolId(int id)
        {
            return DbGetter(dbConnection => new WcfToolInProcessGetter(dbConnection).GetByPersonalToolId(id), ConditionLocations.ToolInProcessGetByPersonalToolId);
        }

        public List<WcfAttachmentFileInfo> GetAttachmentInfo(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId)
        {
            // Attachment metadata is read through the attachment file helpers, not the database; a
            // missing record yields null instead of an empty list.
            return ExecuteRequest(ConditionLocations.AttachmentGet, () => ObjectAttachmentInfoExtensions.LoadFromFile(objectType, objectId)?.Attachments, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public void SendEmail(string subject, string body, string[] emailAddresses)
        {
            ExecuteRequest(ConditionLocations.SendEmail, () =>
            {
                Common.Log.Write($"Request to send email ({subject}) from employeeId {this.mLoggedInEmployeeId} to {emailAddresses.Count()} address(es)");
                // When no email manager is configured, the request succeeds without sending
                // anything.
                mMediator.EmailManager?.SendEmail(subject, body, emailAddresses);
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// The seat is reserved with the seat manager before the device is asked to accept the
        /// attendant. If the device request fails, the seat is released and the exception rethrown.
        /// mSeatEventInfo is assigned only after both steps succeed, so a failed attempt can be
        /// retried.
        /// </summary>
        public void SeatAttendantLoginRequest(int deviceLocationId)
        {
            ExecuteRequest(ConditionLocations.DeviceAttendantLogin, () =>
            {
                Common.Log.Write($"Attendant Employee {this.mLoggedInEmployeeId} requesting seat to device {deviceLocationId}");
                if (this.mSeatEventInfo != null)
                {
                    throw new InvalidOperationException("Attendant already logged in");
                }
                mMediator.ToolCribSeatManager.RequestSeat(this);
                try
                {
                    this.RequestDeviceUpdater(new SeatAttendantLoginRequestCallback(this.mLoggedInEmployeeId), deviceLocationId);
                }
                catch
                {
                    mMediator.ToolCribSeatManager.RemoveSeat(this);
                    throw;
                }
                this.mSeatEventInfo = new EventLogInfo { DeviceLocationId = deviceLocationId, CurrentEmployeeId = this.mLoggedInEmployeeId };
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// The seat is released first, and a failure to notify the device is swallowed, so local
        /// seat state is always cleared once an attendant was seated, whether or not the device
        /// could be reached.
        /// </summary>
        public void SeatAttendantLogoutRequest()
        {
            ExecuteRequest(ConditionLocations.DeviceAttendantLogout, () =>
            {
                if (this.mSeatEventInfo == null)
                {
                    throw new InvalidOperationException("No attendant logged in");
                }
                Common.Log.Write($"Attendant Employee {this.mLoggedInEmployeeId} requesting seat logout to device {this.mSeatEventInfo.DeviceLocationId}");
                mMediator.ToolCribSeatManager.RemoveSeat(this);
                try
                {
                    this.RequestDeviceUpdater(new SeatAttendantLogoutRequestCallback(this.mLoggedInEmployeeId), this.mSeatEventInfo.DeviceLocationId);
                }
                catch (Exception) { }
                this.mSeatEventInfo = null;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Requires a seated attendant and no running session. The event info is marked as started
        /// before the device is asked to start the session, and mSeatSessionEmpId is set only after
        /// that request returns without throwing.
        /// </summary>
        public void SeatSessionStartRequest(int sessionEmpId, WcfLocation workLocation, int? workLocationParentId, WcfLocationGeneric locationGeneric, string workOrder)
        {
            ExecuteRequest(ConditionLocations.DeviceSessionStart, () =>
            {
                if (this.mSeatEventInfo == null)
                {
                    throw new InvalidOperationException("No attendant logged in");
                }
                if (this.mSeatSessionEmpId != -1)
                {
                    throw new InvalidOperationException("Session already started");
                }
                Common.Log.Write($"Attendant Employee {this.mLoggedInEmployeeId} requesting session start for employee {sessionEmpId} on device {this.mSeatEventInfo.DeviceLocationId}");
                this.mSeatEventInfo.StartSession(workLocationParentId, workLocation, locationGeneric, workOrder);
                RequestDeviceUpdater(new SeatSessionStartRequestCallback(this.mSeatEventInfo, sessionEmpId), this.mSeatEventInfo.DeviceLocationId);
                this.mSeatSessionEmpId = sessionEmpId;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Completion is best effort in two stages. The signature is saved only when one was sent
        /// and the event info carries a session id, and any save failure is logged, not thrown. A
        /// failed device notification is ignored. The local session is then always ended.
        /// </summary>
        public void SeatSessionCompleteRequest(string sigString)
        {
            ExecuteRequest(ConditionLocations.DeviceSessionComplete, () =>
            {
                Common.Log.Write($"Attendant Employee {this.mLoggedInEmployeeId} requesting session complete for employee {this.mSeatSessionEmpId} on device {this.mSeatEventInfo?.DeviceLocationId}");
                if (this.mSeatSessionEmpId == -1)
                {
                    throw new InvalidOperationException("No active session");
                }
                try
                {
                    if (sigString != null && this.mSeatEventInfo.SessionID != null)
                    {
                        string deviceSerialNumber;
                        using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                        {
                            dbConnection.Open();
                            // The device serial is looked up from the seat's device location
                            // because signatures are stored under the device serial and session
                            // id, not under the location.
                            deviceSerialNumber = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(this.mSeatEventInfo.DeviceLocationId).SerialNumber;
                        }
                        EmployeeSignatureMaker.Save(sigString, deviceSerialNumber, this.mSeatEventInfo.SessionID.Value);
                    }
                }
                catch (Exception e)
                {
                    Common.Log.Write($"Failed to save signature: {e}");
                }
                try
                {
                    this.RequestDeviceUpdater(new SeatSessionCompleteRequestCallback(this.mSeatEventInfo, this.mSeatSessionEmpId), this.mSeatEventInfo.DeviceLocationId);
                }
                catch (Exception) { }
                // Resetting the session employee before EndSession lets a new session start on
                // this seat even if the end-of-session bookkeeping throws.
                this.mSeatSessionEmpId = -1;
                this.mSeatEventInfo.EndSession();
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Like the other single-item update methods below, this wraps the argument in a service
        /// updater, runs it under the logged-in employee through ExecuteUpdater, and returns the
        /// same object it was given.
        /// </summary>
        public WcfCustomizationUpdate CustomizationUpdate(WcfCustomizationUpdate update)
        {
            return ExecuteRequest(ConditionLocations.ServiceTemplateUpdate, () =>
            {
                ExecuteUpdater(new CustomizationServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }
        public List<WcfUserDefinedField> UserDefinedFieldUpdates(List<WcfUserDefinedField> updates)
        {
            return ExecuteRequest(ConditionLocations.UserDefinedFieldUpdates, () =>
            {
                // One updater is built per field, and the whole list goes to the mediator in a
                // single ExecuteUpdater call.
                ExecuteUpdater(updates.Select(u => new UserDefinedFieldServiceUpdater(u)).ToList<IServiceUpdateManager>());
                // The shared field cache is refreshed after the write so that later updaters and
                // readers that take the cache see the new definitions.
                mMediator.UserDefinedFieldCache.RefreshCache();
                return updates;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfCertification CertificationUpdate(WcfCertification update)
        {
            return ExecuteRequest(ConditionLocations.CertificationUpdate, () =>
            {
                ExecuteUpdater(new CertificationServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// List form of the update pattern: one EmployeeServiceUpdater per element, all executed
        /// together. It accepts device or employee sessions, but ExecuteUpdater still throws unless
        /// an acting employee id can be found.
        /// </summary>
        public List<WcfEmployeeUpdate> EmployeeUpdates(List<WcfEmployeeUpdate> updates)
        {
            return ExecuteRequest(ConditionLocations.EmployeeUpdate, () =>
            {
                ExecuteUpdater(updates.Select(u => new EmployeeServiceUpdater(u)).ToList<IServiceUpdateManager>());
                return updates;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public void EmployeeTokenUpdate(WcfEmployeeToken update)
        {
            ExecuteRequest(ConditionLocations.EmployeeTokenUpdate, () =>
            {
                ExecuteUpdater(new EmployeeTokenServiceUpdater(update));
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfGroupUpdate> GroupUpdates(List<WcfGroupUpdate> updates)
        {
            return ExecuteRequest(ConditionLocations.GroupUpdate, () =>
            {
                ExecuteUpdater(updates.Select(u => new GroupServiceUpdater(u)).ToList<IServiceUpdateManager>());
                return updates;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfLocalFileServer LocalFileServerUpdate(WcfLocalFileServer update)
        {
            return ExecuteRequest(ConditionLocations.LocalFileServerUpdate, () =>
            {
                ExecuteUpdater(new LocalFileServerServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfLocationGeneric LocationGenericUpdate(WcfLocationGeneric update)
        {
            return ExecuteRequest(ConditionLocations.LocationGenericUpdate, () =>
            {
                ExecuteUpdater(new LocationGenericServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Builds the updater list on one open connection and closes it before executing. When a
        /// deactivation does not ask to deactivate the device's tools, an abandon updater for that
        /// location is queued just before its location updater. Example: two updates, where only
        /// the first deactivates a device location with the flag false, give three managers in
        /// order: abandon(1), location(1), location(2).
        /// </summary>
        public List<WcfLocationUpdate> LocationUpdates(List<WcfLocationUpdate> updates)
        {
            return ExecuteRequest(ConditionLocations.LocationUpdate, () =>
            {
                List<IServiceUpdateManager> managers = new List<IServiceUpdateManager>();
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    foreach (WcfLocationUpdate update in updates)
                    {
                        if ((update.Location?.Deactivated ?? false) && !update.DeactivateToolsOfDeactivatedDevice)
                        {
                            // The location type is read from the database, not from the update, so
                            // only locations stored as device types get the abandon step.
                            if (new WcfLocationGetter(dbConnection).GetByPrimaryKey(update.Location.Id).LocationType.IsDevice())
                            {
                                managers.Add(new ToolAbandonServiceUpdater(update.Location.Id, false, mMediator.UserDefinedFieldCache));
                            }
                        }
                        managers.Add(new LocationServiceUpdater(update, mMediator.UserDefinedFieldCache));
                    }
                }
                ExecuteUpdater(managers);
                return updates;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public WcfFileTransferRequest DeviceFileTransferRequest(WcfFileTransferRequest request, int deviceLocationId)
        {
            return ExecuteRequest(ConditionLocations.SendClientFileTransferRequest, () =>
            {
                // The mediator's device request returns a string, which is written into the
                // request's SerialNumber before the request is echoed back to the admin.
                request.SerialNumber = RequestDeviceUpdater(new FileTransferRequestCallback(request), deviceLocationId);
                return request;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfMaintenanceType MaintenanceTypeUpdate(WcfMaintenanceType update)
        {
            return ExecuteRequest(ConditionLocations.MaintenanceTypeUpdate, () =>
            {
                ExecuteUpdater(new MaintenanceTypeServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfMasterToolUpdate> MasterToolsUpdate(List<WcfMasterToolUpdate> updateList)
        {
            return ExecuteRequest(ConditionLocations.MasterToolUpdate, () =>
            {
                ExecuteUpdater(new MasterToolServiceUpdater(updateList, mMediator.UserDefinedFieldCache));
                return updateList;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfNotificationUpdate NotificationUpdate(WcfNotificationUpdate update)
        {
            return ExecuteRequest(ConditionLocations.NotificationUpdate, () =>
            {
                ExecuteUpdater(new NotificationServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfServiceParameters ParametersUpdate(WcfServiceParameters update, string smtpPassword, int? deviceLoggedInEmployeeIdOverride = null)
        {
            return ExecuteRequest(ConditionLocations.ServiceParametersUpdate, () =>
            {
                // Null or empty passwords are passed through as they are; any other value is
                // encrypted before it reaches the updater.
                var encryptedSmtpPW = string.IsNullOrEmpty(smtpPassword) ? smtpPassword : KeyManager.EncryptKey(smtpPassword);
                // The override takes effect only on a device-bound session; see ExecuteUpdater.
                ExecuteUpdater(new ServiceParameterServiceUpdater(update, encryptedSmtpPW), deviceLoggedInEmployeeIdOverride);
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfProfile ProfileUpdate(WcfProfile update)
        {
            return ExecuteRequest(ConditionLocations.ProfileUpdate, () =>
            {
                ExecuteUpdater(new ProfileServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfScheduledReport ScheduledReportUpdate(WcfScheduledReport update)
        {
            return ExecuteRequest(ConditionLocations.ScheduledReportUpdate, () =>
            {
                this.ExecuteUpdater(new ScheduledReportServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfShift ShiftUpdate(WcfShift update)
        {
            return ExecuteRequest(ConditionLocations.ShiftUpdate, () =>
            {
                ExecuteUpdater(new ShiftServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfStatusType StatusTypeUpdate(WcfStatusType update)
        {
            return ExecuteRequest(ConditionLocations.StatusTypeUpdate, () =>
            {
                ExecuteUpdater(new StatusTypeServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Device-directed change sent as a callback, not as a local updater. A seated attendant's
        /// event info is reused so the change carries the seat context; otherwise a fresh info
        /// holding only the target device location is sent.
        /// </summary>
        public List<WcfToolChangeUpdate> ToolChangeUpdate(List<WcfToolChangeUpdate> update, int deviceLocationId)
        {
            return ExecuteRequest(ConditionLocations.ToolChangeUpdate, () =>
            {
                RequestDeviceUpdater(new ToolChangeUpdateCallback(update, this.mLoggedInEmployeeId, this.mSeatEventInfo ?? new EventLogInfo { DeviceLocationId = deviceLocationId }), deviceLocationId);
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public bool ToolInstanceChangeMasterToolUpdate(int toolId, int newMasterToolId, int deviceLocationId)
        {
            return ExecuteRequest(ConditionLocations.ToolChangeUpdate, () =>
            {
                RequestDeviceUpdater(new ToolInstanceMasterUpdateCallback(toolId, newMasterToolId, this.mLoggedInEmployeeId), deviceLocationId);
                return true;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfToolResponsibilityUpdate ToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int deviceLocationId)
        {
            return ExecuteRequest(ConditionLocations.ToolResponsibilityUpdate, () =>
            {
                RequestDeviceUpdater(new ToolResponsibilityUpdateCallback(update, this.mLoggedInEmployeeId), deviceLocationId);
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfToolUpdate> ToolScrapAtOrgLoc(List<int> ids)
        {
            return ExecuteRequest(ConditionLocations.ScrapAtOrgLoc, () =>
            {
                // The result is the updater's ExecutedUpdates list instead of anything derived
                // from the input ids.
                var updater = new ToolScrapServiceUpdater(ids, mMediator.UserDefinedFieldCache);
                ExecuteUpdater(updater);
                return updater.ExecutedUpdates;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfUnit UnitUpdate(WcfUnit update)
        {
            return ExecuteRequest(ConditionLocations.UnitUpdate, () =>
            {
                ExecuteUpdater(new UnitServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfVerificationUpdate VerificationUpdate(WcfVerificationUpdate update)
        {
            return ExecuteRequest(ConditionLocations.VerificationUpdate, () =>
            {
                ExecuteUpdater(new VerificationServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfProfilesGrantingUpdate ProfilesGrantingUpdate(WcfProfilesGrantingUpdate update)
        {
            return ExecuteRequest(ConditionLocations.ProfilesGrantingUpdate, () =>
            {
                ExecuteUpdater(new ProfilesGrantingServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfTemplateUpdate TemplateUpdate(WcfTemplateUpdate update)
        {
            return ExecuteRequest(ConditionLocations.TemplateUpdate, () =>
            {
                ExecuteUpdater(new LocationTemplateServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfDefaultTool> DefaultToolsUpdate(List<WcfDefaultTool> updateList)
        {
            return ExecuteRequest(ConditionLocations.DefaultToolUpdate, () =>
            {
                ExecuteUpdater(new DefaultToolServiceUpdater(updateList));
                return updateList;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfAuditTypeUpdate AuditTypeUpdate(WcfAuditTypeUpdate update)
        {
            return ExecuteRequest(ConditionLocations.AuditTypeUpdate, () =>
            {
                ExecuteUpdater(new AuditTypeServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public WcfPocket PocketChangeUpdate(WcfPocket update, int deviceLocationId)
        {
            return ExecuteRequest(ConditionLocations.PocketChangeUpdate, () =>
            {
                RequestDeviceUpdater(new PocketChangeUpdateCallback(update, this.mLoggedInEmployeeId), deviceLocationId);
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public int TrackingBagUpdate(string bagTag, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null)
        {
            return ExecuteRequest(ConditionLocations.TrackingBagUpdate, () =>
            {
                // The bag id is read from the updater after it has executed, so the caller
                // receives the id assigned to a new bag or of the one changed.
                var updater = new TrackingBagServiceUpdater(bagTag, isDeleting);
                ExecuteUpdater(updater, deviceLoggedInEmployeeIdOverride);
                return updater.TrackingBagId;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public List<WcfPersonalTool> PersonalToolUpdate(List<WcfPersonalTool> updates, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null)
        {
            return ExecuteRequest(ConditionLocations.EmployeeUpdate, () =>
            {
                ExecuteUpdater(updates.Select(u => new PersonalToolServiceUpdater(u, isDeleting)).ToList<IServiceUpdateManager>(), deviceLoggedInEmployeeIdOverride);
                return updates;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Wraps a single manager in a one-element list so both overloads share the employee
        /// selection below.
        /// </summary>
        private void ExecuteUpdater(IServiceUpdateManager manager, int? deviceLoggedInEmployeeIdOverride = null)
        {
            this.ExecuteUpdater(new List<IServiceUpdateManager> { manager }, deviceLoggedInEmployeeIdOverride);
        }

        /// <summary>
        /// Picks the acting employee for the mediator. The override is used only on a device-bound
        /// session (mLocationId &gt; 0). Example: mLocationId 12, logged-in -1, override 5 gives 5.
        /// mLocationId -1, logged-in 7, override 5 gives 7, because the override is ignored. An id
        /// of -1 at the end aborts with ValidationRequired before anything is written.
        /// </summary>
        private void ExecuteUpdater(List<IServiceUpdateManager> managers, int? deviceLoggedInEmployeeIdOverride = null)
        {
            int empId = mLoggedInEmployeeId;
            if (mLocationId > 0 && deviceLoggedInEmployeeIdOverride.HasValue)
            {
                empId = deviceLoggedInEmployeeIdOverride.Value;
            }
            if (empId == -1)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ValidationRequired, ConditionLocations.ExecuteUpdater));
            }
            mMediator.ExecuteUpdater(managers, empId);
        }

        /// <summary>
        /// Every device-directed change carries the logged-in employee id together with the target
        /// device location. The returned string is the one DeviceFileTransferRequest stores as a
        /// serial number.
        /// </summary>
        private string RequestDeviceUpdater(ICallbackUpdate callback, int deviceLocationId)
        {
            return mMediator.RequestDeviceUpdater(callback, this.mLoggedInEmployeeId, deviceLocationId);
        }

        public WcfReport ReportUpdate(WcfReport update)
        {
            return ExecuteRequest(ConditionLocations.ReportUpdate, () =>
            {
                ExecuteUpdater(new ReportServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public void DeleteAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo)
        {
            ExecuteRequest(ConditionLocations.AttachmentDelete, () =>
            {
                if (mLoggedInEmployeeId == -1)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ValidationRequired, ConditionLocations.AttachmentDelete));
                }
                ObjectAttachmentInfoExtensions.DeleteAttachment(objectType, objectId, attachmentInfo, mLoggedInEmployeeId, mMediator);
            }, LoggedInValidationTypes.Employee);
        }

        public void AddAttachmentLink(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo)
        {
            ExecuteRequest(ConditionLocations.AttachmentLink, () =>
            {
                if (mLoggedInEmployeeId == -1)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ValidationRequired, ConditionLocations.AttachmentDelete));
                }
                // Only link-type attachments can be added here; an attachment without a FileLink
                // is rejected as invalid data before the database is opened.
                if (attachmentInfo.FileLink == null)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidData, ConditionLocations.AttachmentLink, "Attachment must be link"));
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // Validation runs against the database, and any error list is raised as a
                    // single validation exception. The attachment is added only after the
                    // connection is closed, and only when validation passed.
                    List<ValidationError> validationErrors = ObjectAttachmentInfoExtensions.ValidateAttachment(dbConnection, objectType, objectId, attachmentInfo, mMediator.UserDefinedFieldCache);
                    if (validationErrors?.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.AttachmentLink, validationErrors);
                    }
                }
                ObjectAttachmentInfoExtensions.AddAttachment(objectType, objectId, attachmentInfo);
            }, LoggedInValidationTypes.Employee);
        }

        public WcfWorkOrderWhiteListUpdate WorkOrderWhiteListUpdate(WcfWorkOrderWhiteListUpdate update)
        {
            return ExecuteRequest(ConditionLocations.WorkOrderWhiteListUpdate, () =>
            {
                ExecuteUpdater(new WorkOrderWhiteListServiceUpdater(update));
                return update;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfAutomation> AutomationUpdate(List<WcfAutomation> updates)
        {
            return ExecuteRequest(ConditionLocations.AutomationUpdate, () =>
            {
                ExecuteUpdater(updates.Select(update => new AutomationServiceUpdater(update)).ToList<IServiceUpdateManager>());
                return updates;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfIssueRule> IssueRuleUpdate(List<WcfIssueRule> updates)
        {
            return ExecuteRequest(ConditionLocations.IssueRuleUpdate, () =>
            {
                ExecuteUpdater(updates.Select(update => new IssueRuleServiceUpdater(update)).ToList<IServiceUpdateManager>());
                return updates;
            }, LoggedInValidationTypes.Employee);
        }

        public List<WcfCategoryUpdate> CategoryUpdates(List<WcfCategoryUpdate> updates)
        {
            return ExecuteRequest(ConditionLocations.CategoryUpdate, () =>
            {
                ExecuteUpdater(updates.Select(u => new CategoryServiceUpdater(u)).ToList<IServiceUpdateManager>());
                return updates;
            }, LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Static, so every instance sees the same value. Reading falls back to the shared mediator
        /// until a separate admin interface is assigned.
        /// </summary>
        public static IMediator_AdminInterface Mediator_AdminInterface
        {
            get { return mMediator_AdminInterface ?? mMediator; }
            set { mMediator_AdminInterface = value; }
        }

        /// <summary>
        /// Log suffix for device sessions. Example: location 12, serial S, name N gives "(locId:
        /// 12, S, N)". Sessions without a serial number give an empty string, so admin log lines
        /// carry no suffix.
        /// </summary>
        private string GetDeviceIdentifierString()
        {
            if (this.mSerialNumber == null)
            {
                return string.Empty;
            }
            return string.Format("(locId: {0}, {1}, {2})", this.mLocationId, this.mSerialNumber, this.mDeviceName);
        }

        /// <summary>
        /// Reconnects a device that already holds a token. The token must pass three checks in this
        /// order: it is valid, it is stored as active in the database, and its subject equals the
        /// reported serial number, ignoring case. Each failure raises InvalidToken. Registration
        /// then reuses the same open connection.
        /// </summary>
        public WcfBasicConnectionInfo TokenConnect(string token, string serialNumber, string softwareVersion)
        {
            return ExecuteRequest(ConditionLocations.TokenConnect, () =>
            {
                DeviceJwtManager jwtManager = new DeviceJwtManager(token);
                if (!jwtManager.IsValid)
                {
                    Common.Log.Write(Common.Log.Type.Error, "Invalid token provided for reported serial number " + serialNumber);
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.DeviceConnect));
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    if (!new DeviceTokenDb(dbConnection).IsActiveToken(jwtManager.WcfToken))
                    {
                        Common.Log.Write(Common.Log.Type.Error, "Valid token with serial number " + serialNumber + " not in database, rejecting connection");
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.DeviceConnect));
                    }
                    if (!string.Equals(serialNumber, jwtManager.WcfToken.Subject, StringComparison.OrdinalIgnoreCase))
                    {
                        Common.Log.Write(Common.Log.Type.Error, "Valid token but reported serial number " + serialNumber + " does not match token value " + jwtManager.WcfToken.Subject);
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.DeviceConnect));
                    }
                    RegisterConnection(serialNumber, softwareVersion, dbConnection);
                }
                // Basic info is returned even when RegisterConnection has returned early on a
                // version mismatch, so the device still learns the service version and streaming
                // port.
                return GetBasicInfo();
            }, LoggedInValidationTypes.None);
        }

        /// <summary>
        /// On a version mismatch it logs and returns without registering, which leaves mLocationId
        /// at -1, so later Device-validated calls fail validation. An unknown serial or a
        /// deactivated location throws instead.
        /// </summary>
        private void RegisterConnection(string serialNumber, string softwareVersion, DbConnection dbConnection)
        {
            if (softwareVersion != "9.18.1.0403")
            {
                Common.Log.Write(Common.Log.Type.Error, "Device serial number " + serialNumber + " software version " + softwareVersion + " does not match");
                return;
            }
            WcfDevice device = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(serialNumber);
            if (device == null)
            {
                Common.Log.Write(Common.Log.Type.Error, "Device serial number " + serialNumber + " is not registered in dB");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceNotRegistered, ConditionLocations.DeviceConnect));
            }
            WcfLocation location = new WcfLocationGetter(dbConnection).GetByPrimaryKey(device.InventoryLocationId);
            if (location.Deactivated)
            {
                Common.Log.Write(Common.Log.Type.Error, "Device serial number " + serialNumber + " has been deactivated, terminating connection");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceDeactivated, ConditionLocations.DeviceConnect));
            }
            // Session identity is set before the connection timestamp is written and the channel
            // is registered, so log lines from those steps already show the device identifier.
            this.mSerialNumber = serialNumber;
            this.mLocationId = device.InventoryLocationId;
            this.mDeviceName = location.Name;
            WcfDeviceUpdate deviceUpdate = new WcfDeviceUpdate
            {
                Device = new WcfDevice
                {
                    SerialNumber = serialNumber,
                    LastConnect = DateTime.UtcNow,
                    SoftwareVersion = softwareVersion,
                    InventoryLocationId = device.InventoryLocationId,
                    ToolId = device.ToolId,
                    DetectionTolerance = device.DetectionTolerance
                }
            };
            // The connect record goes straight to the mediator with employee -1, skipping the
            // private ExecuteUpdater, which would reject -1. Existing fields such as tool id and
            // tolerance are copied from the stored device so the update does not blank them.
            mMediator.ExecuteUpdater(new DeviceServiceUpdater(deviceUpdate, mMediator.UserDefinedFieldCache, false), -1);
            Common.Log.Write("Registering device connection " + GetDeviceIdentifierString());
            // The mediator returns the channel kept in mChannel. The simulate flag comes from the
            // constructor that took it, and it is false for the other constructors.
            this.mChannel = mMediator.RegisterDeviceChannel(device, location, this.mSimulateDeviceConnections);
        }

        /// <summary>
        /// Neither argument is read and no validation runs; it only returns the version string and
        /// streaming port.
        /// </summary>
        public WcfBasicConnectionInfo Connect(string serialNumber, string softwareVersion)
        {
            return ExecuteRequest(ConditionLocations.Connect, () =>
            {
                return GetBasicInfo();
            }, LoggedInValidationTypes.None);
        }

        private WcfBasicConnectionInfo GetBasicInfo()
        {
            return new WcfBasicConnectionInfo("9.18.1.0403", mMediator.StreamingServicePort);
        }

        /// <summary>
        /// When credentials are given, the employee must exist and hold JoinDeviceToService. An
        /// authorized request replaces any stored token for the serial; an anonymous one fails if a
        /// token already exists. The device must exist and be active either way. The token is only
        /// held in mTempToken until JwtTokenAuthenticate confirms it.
        /// </summary>
        public string JwtTokenRequest(string serialNumber, int credentialType, string credential1, string credential2)
        {
            return ExecuteRequest(ConditionLocations.JwtTokenRequest, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    bool isAuthorized = false;
                    if (credential1 != null || credential2 != null)
                    {
                        WcfEmployee employee = GetEmployeeByCredentials(dbConnection, (AuthenticationCredentialTypes)credentialType, credential1, credential2);
                        if (employee == null)
                        {
                            Common.Log.Write(Common.Log.Type.Error, "Employee credentials not valid");
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameters, ConditionLocations.JwtTokenRequest));
                        }
                        if (!new LocationTreeDb(dbConnection).PermissionCheck(employee.Id, Permissions.JoinDeviceToService))
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PermissionDenied, ConditionLocations.JwtTokenRequest));
                        }
                        isAuthorized = true;
                    }
                    return GenerateDeviceToken(serialNumber, !isAuthorized, false, dbConnection);
                }
            }, LoggedInValidationTypes.None);
        }

        /// <summary>
        /// Second step of the token handshake, which must run on the same instance as the call that
        /// generated mTempToken. Only an exact match with a valid token stores it in the database
        /// and clears the temp token. A missing token, a mismatch or an invalid token returns
        /// false, and any held temp token is kept.
        /// </summary>
        public bool JwtTokenAuthenticate(string token)
        {
            return ExecuteRequest(ConditionLocations.JwtTokenAuthenticate, () =>
            {
                if (this.mTempToken != null && this.mTempToken == token)
                {
                    Common.Log.Write("Received token request");
                    DeviceJwtManager jwtManager = new DeviceJwtManager(this.mTempToken);
                    if (jwtManager.IsValid)
                    {
                        BaseWcfToken wcfToken = jwtManager.WcfToken;
                        Common.Log.Write("Validated request for " + wcfToken.Subject + ", storing to db");
                        using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                        {
                            dbConnection.Open();
                            new DeviceTokenDb(dbConnection).Add(wcfToken);
                        }
                        this.mTempToken = null;
                        return true;
                    }
                    Common.Log.Write(Common.Log.Type.Error, "Invalid token provided");
                }
                else if (this.mTempToken == null)
                {
                    Common.Log.Write("No temp token stored when request was made");
                }
                else
                {
                    Common.Log.Write("Temp token did not match provided token");
                }
                return false;
            }, LoggedInValidationTypes.None);
        }

        public void ReportEventLog(List<WcfEventLog> eventLogs)
        {
            ExecuteRequest(ConditionLocations.ReportEventLog, () =>
            {
                mMediator.ReportEventLogs(eventLogs);
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfNewToolMasterInfo> devicePartInfo)
        {
            return ExecuteRequest(ConditionLocations.SyncDevicePartNumbers, () =>
            {
                var updater = new DevicePartNumberSyncServiceUpdater(devicePartInfo, mMediator.UserDefinedFieldCache);
                // The join employee id is used as the actor. It stays -1 on a device that
                // reconnected through TokenConnect and never joined, and that -1 is passed to the
                // mediator unchanged.
                ExecuteDeviceUpdater(updater, this.mDeviceEmployeeId);
                return updater.SyncInfo;
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfPocketSyncData> SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerInfo, int responsibleEmployeeId)
        {
            return ExecuteRequest(ConditionLocations.SyncDeviceDrawer, () =>
            {
                // Rejects drawer data for any location other than the one this device session is
                // bound to, so one device cannot sync another's drawers.
                if (drawerInfo.DeviceLocationID != this.mLocationId)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidData, ConditionLocations.DeviceSync, "*DeviceLocationID does not match"));
                }
                ExecuteDeviceUpdater(new DeviceDrawerSyncServiceUpdater(drawerInfo, this.mSerialNumber), responsibleEmployeeId);
                return drawerInfo.PocketInfo;
            }, LoggedInValidationTypes.Device);
        }

        public void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures)
        {
            ExecuteRequest(ConditionLocations.UpdatePocketSignatures, () =>
            {
                // Device-reported data is written with employee -1 directly through the mediator,
                // as in the other device-only updates below; no logged-in employee is needed.
                ExecuteDeviceUpdater(new PocketSignatureServiceUpdater(pocketSignatures, this.mSerialNumber), -1);
            }, LoggedInValidationTypes.Device);
        }

        public void UpdateDrawerData(WcfDrawerData drawerData)
        {
            ExecuteRequest(ConditionLocations.UpdateDrawerData, () =>
            {
                ExecuteDeviceUpdater(new DeviceDrawerDataServiceUpdater(drawerData, this.mSerialNumber), -1);
            }, LoggedInValidationTypes.Device);
        }

        public WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo deviceSubLocationInfo)
        {
            return ExecuteRequest(ConditionLocations.SyncSubLocations, () =>
            {
                var updater = new DeviceSubLocationSyncServiceUpdater(deviceSubLocationInfo, mMediator.UserDefinedFieldCache);
                ExecuteDeviceUpdater(updater, this.mDeviceEmployeeId);
                return deviceSubLocationInfo;
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.JoinServiceActive);
        }

        /// <summary>
        /// Badge login reads only credential1. Username and password login goes through the
        /// mediator's authenticator and then loads the employee by the returned id. Any other
        /// credential type, an unknown badge or a failed authentication yields null.
        /// </summary>
        private WcfEmployee GetEmployeeByCredentials(DbConnection dbConnection, AuthenticationCredentialTypes credentialType, string credential1, string credential2)
        {
            switch (credentialType)
            {
                case AuthenticationCredentialTypes.Badge:
                    return new EmployeeDb(dbConnection, true).GetByBadge(credential1);
                case AuthenticationCredentialTypes.UserNamePassword:
                    if (mMediator.AuthenticateUser(credential1, credential2, null, out int employeeId) == AuthenticationResult.Success)
                    {
                        return new EmployeeDb(dbConnection, true).GetById(employeeId);
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Tool cribs are refused because their license check counts instances in JoinServiceStart.
        /// Kiosks, drop-off devices, portals and keyless entry need no license. Smart cabinets and
        /// lockers need at least one licensed product that allows smart devices. Company, site and
        /// storage area types are refused, and any other type throws NotImplementedException.
        /// </summary>
        internal static void LicenseCheckForNonToolCribServiceJoin(LocationTypes locationType, LicenseInfo licenseInfo)
        {
            switch (locationType)
            {
                case LocationTypes.ToolCrib:
                    throw new NotSupportedException("Tool crib location type not handled by this method");
                case LocationTypes.Kiosk:
                case LocationTypes.DropOffDevice:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    Common.Log.Write(string.Format("No license check required for {0} to join service", locationType));
                    return;
                case LocationTypes.SmartCabinet:
                case LocationTypes.SmartLocker:
                    if (!licenseInfo.Products.Any(p => p.AllowSmartDevices))
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.SmartDevicesNotLicensed, ConditionLocations.JoinService));
                    }
                    break;
                case LocationTypes.Company:
                case LocationTypes.Site:
                case LocationTypes.StorageArea:
                    throw new NotSupportedException(locationType.ToString());
                default:
                    throw new NotImplementedException(locationType.ToString());
            }
        }

        /// <summary>
        /// Joins a device to the service. Steps: authenticate the employee, derive the device type
        /// from the serial, pick a joining location, stop early if the version differs, check
        /// licenses, then insert or reactivate the device, queue pending updates and issue a token.
        /// Session fields are set only after all of this succeeds.
        /// </summary>
        public WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string versionNumber, int credentialType, string credential1, string credential2)
        {
            return ExecuteRequest(ConditionLocations.JoinServiceStart, () =>
            {
                Common.Log.Write(string.Format("Device {0} requested JoinService, version {1}, credentialType {2}, credential1 {3}", serialNumber, versionNumber, credentialType, credential1));
                WcfDeviceJoinServiceInfo joinInfo = new WcfDeviceJoinServiceInfo();
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    WcfEmployee employee = GetEmployeeByCredentials(dbConnection, (AuthenticationCredentialTypes)credentialType, credential1, credential2);
                    if (employee == null)
                    {
                        Common.Log.Write(Common.Log.Type.Error, "Employee credentials not valid");
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameters, ConditionLocations.JoinService));
                    }
                    LocationTypes deviceType;
                    try
                    {
                        // The serial number's format decides the device type, and a malformed
                        // serial surfaces as a field validation error instead of a generic fault.
                        deviceType = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber).Type;
                    }
                    catch (ArgumentException)
                    {
                        Common.Log.Write("Invalid serial number");
                        throw new ToolControlValidationException(ConditionLocations.JoinServiceStart, new List<ValidationError> { new ValidationError(-1, ValidationErrorTypes.Invalid, FieldTypes.SerialNumber, serialNumber, null) });
                    }
                    // The employee's home location is tried first. Otherwise the first location
                    // where the employee holds the permission and whose type is a valid parent for
                    // this device type is used.
                    if (new LocationTreeDb(dbConnection).PermissionCheck(employee.Id, employee.HomeLocationId, Permissions.JoinDeviceToService))
                    {
                        joinInfo.JoiningLocationId = employee.HomeLocationId;
                    }
                    else
                    {
                        // If no location matches, FirstOrDefault yields a default tuple whose
                        // Item1 is 0, which the check below treats as permission denied.
                        int joiningLocationId = new LocationDb(dbConnection, true).GetLocationsWithPermission(employee.Id, Permissions.JoinDeviceToService).FirstOrDefault(loc => deviceType.IsParentTypeValid(loc.Item2)).Item1;
                        if (joiningLocationId <= 0)
                        {
                            Common.Log.Write(Common.Log.Type.Error, "Employee " + employee.DisplayName + " did not have permission to join device to service");
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.PermissionDenied, ConditionLocations.JoinService));
                        }
                        joinInfo.JoiningLocationId = joiningLocationId;
                    }
                    joinInfo.JoiningEmployeeId = employee.Id;
                    joinInfo.ConnectionInfo = GetBasicInfo();
                    // On a version mismatch, join info is returned without a device record, token
                    // or session fields, because this return leaves the lambda before those steps
                    // run.
                    if (versionNumber != "9.18.1.0403")
                    {
                        Common.Log.Write("Supplied software version " + versionNumber + " does not match current version 9.18.1.0403");
                        return joinInfo;
                    }
                    WcfDeviceGetter deviceGetter = new WcfDeviceGetter(dbConnection);
                    WcfDevice device = deviceGetter.GetByPrimaryKey(serialNumber);
                    WcfTool tool = device == null ? null : new WcfToolGetter(dbConnection).GetByPrimaryKey(device.ToolId.Value);
                    bool isToolDeactivated = tool?.Deactivated ?? false;
                    // A missing license aborts the join. For tool cribs, the license instance
                    // count is then compared with the number of active tool cribs.
                    LicenseInfo licenseInfo = LicenseValidator.GetCurrent(false) ?? throw new ToolControlException(new ConditionInfo(ConditionCodes.LicenseNotFound, ConditionLocations.JoinService));
                    if (deviceType == LocationTypes.ToolCrib)
                    {
                        // An unregistered tool crib is accepted only for this one serial-number
                        // literal; any other unknown tool crib serial is rejected.
                        if (device == null && serialNumber != "Z99AA000")
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceNotRegistered, ConditionLocations.JoinService));
                        }
                        if (device == null)
                        {
                            // A new serial is built from the current prefix for this device type
                            // and time, plus a three-digit running number. Example: if four
                            // existing serials start with prefix P, the new serial is P followed
                            // by "005".
                            List<WcfDevice> devices = deviceGetter.GetAll();
                            string snPrefix = SerialNumberValidator.GetSerialNumberPrefix(deviceType, DateTime.UtcNow);
                            int prefixCount = devices.Count(existing => existing.SerialNumber.StartsWith(snPrefix));
                            serialNumber = snPrefix + (prefixCount + 1).ToString("D3");
                            Common.Log.Write("Created new serial number: " + serialNumber);
                        }
                        // The license limit applies to new tool cribs and to reactivated ones.
                        // Example: a license for 3 instances with 3 active tool cribs gives 3 <=
                        // 3, so the join is refused. An active tool crib that rejoins skips the
                        // check.
                        if (device == null || isToolDeactivated)
                        {
                            int activeToolCribs = deviceGetter.FilterByActiveToolCribs().Count;
                            if ((licenseInfo?.NumberOfToolCribInstances ?? 0) <= activeToolCribs)
                            {
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.ToolCribLicenseLimitReached, ConditionLocations.JoinService));
                            }
                            Common.Log.Write("Tool crib license check passed for " + serialNumber);
                        }
                        else
                        {
                            Common.Log.Write("Active tool crib " + serialNumber + " rejoining: Skip license check");
                        }
                    }
                    else
                    {
                        LicenseCheckForNonToolCribServiceJoin(deviceType, licenseInfo);
                    }
                    if (device == null)
                    {
                        Common.Log.Write("Preparing to insert new device for " + serialNumber);
                        // A new device record is inserted under the joining location and read
                        // back, so later steps see the stored inventory location and tool id.
                        var deviceUpdater = new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = "9.18.1.0403" }, ParentLocationId = joinInfo.JoiningLocationId }, mMediator.UserDefinedFieldCache, true);
                        ExecuteDeviceUpdater(deviceUpdater, employee.Id);
                        device = deviceGetter.GetByPrimaryKey(serialNumber);
                    }
                    else if (isToolDeactivated)
                    {
                        // A reactivated device is told no backup is available. Its location and
                        // tool are reactivated separately, and only the ones that are actually
                        // deactivated.
                        joinInfo.BackupIsAvailable = false;
                        WcfLocation location = new WcfLocationGetter(dbConnection).GetByPrimaryKey(device.InventoryLocationId);
                        if (location.Deactivated)
                        {
                            location.Deactivated = false;
                            ExecuteDeviceUpdater(new LocationServiceUpdater(new WcfLocationUpdate { Location = location }, mMediator.UserDefinedFieldCache), employee.Id);
                        }
                        if (tool.Deactivated)
                        {
                            tool.Deactivated = false;
                            ExecuteDeviceUpdater(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = device.ToolId.Value, Tool = tool } }, device.InventoryLocationId, mMediator.UserDefinedFieldCache), employee.Id);
                        }
                    }
                    else
                    {
                        // For an existing active device, a backup is offered only when the device
                        // has connected before.
                        joinInfo.BackupIsAvailable = device.LastConnect.HasValue;
                    }
                    PendingUpdateDb pendingUpdateDb = new PendingUpdateDb(dbConnection);
                    // Two pending updates are queued for the device location: one recording the
                    // joining employee and one requesting a full sync.
                    pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate { LocationId = device.InventoryLocationId, TimeUpdated = DateTime.UtcNow, UpdateType = PendingUpdateTypes.JoiningEmployee, UpdateId = joinInfo.JoiningEmployeeId });
                    pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate { LocationId = device.InventoryLocationId, TimeUpdated = DateTime.UtcNow, UpdateType = PendingUpdateTypes.FullSync, UpdateId = 0 });
                    // The join info's location is overwritten with the device's own inventory
                    // location, replacing the parent location chosen earlier.
                    joinInfo.JoiningLocationId = device.InventoryLocationId;
                    joinInfo.JoiningToolId = device.ToolId.Value;
                    this.mLocationId = joinInfo.JoiningLocationId;
                    // The serial is already verified here, and any stored token is deleted before
                    // a new one is created; the new token is held in mTempToken for
                    // JwtTokenAuthenticate.
                    joinInfo.DeviceToken = GenerateDeviceToken(serialNumber, false, true, dbConnection);
                }
                this.mSerialNumber = serialNumber;
                this.mDeviceEmployeeId = joinInfo.JoiningEmployeeId;
                // Both ids are set to the joining employee, so this session passes both
                // JoinServiceActive and Employee validation from now on.
                this.mLoggedInEmployeeId = joinInfo.JoiningEmployeeId;
                joinInfo.JoiningSerialNumber = serialNumber;
                Common.Log.Write("Returning join info to " + serialNumber + ": " + joinInfo.LogInfo());
                return joinInfo;
            }, LoggedInValidationTypes.None);
        }

        /// <summary>
        /// With failIfExists, an existing stored token blocks issuance; otherwise any stored token
        /// for the serial is deleted first. Unless the caller already verified the serial, the
        /// device must exist and its location must be active. The new token goes only into
        /// mTempToken and the return value, not into the database.
        /// </summary>
        private string GenerateDeviceToken(string serialNumber, bool failIfExists, bool serialNumberVerified, DbConnection dbConnection)
        {
            DeviceTokenDb deviceTokenDb = new DeviceTokenDb(dbConnection);
            if (failIfExists)
            {
                if (deviceTokenDb.ExistsForSerialNumber(serialNumber))
                {
                    Common.Log.Write(Common.Log.Type.Error, "Serial number " + serialNumber + " token request already exists in db, rejecting");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.TokenAlreadyExists, ConditionLocations.GenerateDeviceToken));
                }
            }
            else
            {
                deviceTokenDb.Delete(serialNumber);
            }
            if (!serialNumberVerified)
            {
                WcfDevice device = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(serialNumber);
                if (device == null)
                {
                    Common.Log.Write(Common.Log.Type.Error, "Serial number " + serialNumber + " token request has no device entry in db, rejecting");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceNotFound, ConditionLocations.GenerateDeviceToken));
                }
                if (new WcfLocationGetter(dbConnection).GetByPrimaryKey(device.InventoryLocationId).Deactivated)
                {
                    Common.Log.Write(Common.Log.Type.Error, "Device serial number " + serialNumber + " has been deactivated, terminating connection");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceDeactivated, ConditionLocations.GenerateDeviceToken));
                }
            }
            // The token is given a fixed expiry and a not-before and issue time of now; these
            // arguments are passed to the token manager as they stand.
            DeviceJwtManager jwtManager = new DeviceJwtManager(serialNumber, new DateTime(3000, 1, 1), DateTime.UtcNow, DateTime.UtcNow);
            this.mTempToken = jwtManager.Token;
            return jwtManager.Token;
        }

        public void BackupDeviceParameters(List<WcfParameter> parameters)
        {
            ExecuteRequest(ConditionLocations.BackupDeviceParameters, () =>
            {
                ExecuteDeviceUpdater(new DeviceParametersServiceUpdater(parameters, this.mSerialNumber), -1);
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> updates)
        {
            return ExecuteRequest(ConditionLocations.UpdateTools, () =>
            {
                // Tool updates are scoped to this device's own location.
                ExecuteDeviceUpdater(new ToolServiceUpdater(updates, this.mLocationId, mMediator.UserDefinedFieldCache), -1);
                return updates;
            }, LoggedInValidationTypes.Device);
        }

        /// <summary>
        /// Merges a joined device into the service by deactivating its stored location. It requires
        /// the join employee and finds the location through this session's serial number; a missing
        /// device gives id -1 and ends in DeviceNotFound when no location comes back. Tools at the
        /// location are abandoned first, then the location is deactivated with sub-locations only.
        /// </summary>
        public void JoinServiceMerge(bool deactivateTools)
        {
            ExecuteRequest(ConditionLocations.JoinServiceMerge, () =>
            {
                if (this.mDeviceEmployeeId == -1)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ValidationRequired, ConditionLocations.JoinServiceMergeLogIn));
                }
                WcfLocation location;
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    int locationId = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(this.mSerialNumber)?.InventoryLocationId ?? -1;
                    location = new WcfLocationGetter(dbConnection).GetByPrimaryKey(locationId);
                }
                if (location == null)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceNotFound, ConditionLocations.JoinServiceMerge, "no device entry"));
                }
                List<IServiceUpdateManager> managers = new List<IServiceUpdateManager>();
                location.Deactivated = true;
                managers.Add(new ToolAbandonServiceUpdater(location.Id, deactivateTools, mMediator.UserDefinedFieldCache));
                managers.Add(new LocationServiceUpdater(new WcfLocationUpdate { Location = location, OperateOnSubLocationsOnly = true, DeactivateToolsOfDeactivatedDevice = false }, mMediator.UserDefinedFieldCache));
                // mLocationId is set by the join, so the override branch of ExecuteUpdater is
                // taken, and the logged-in employee also set by the join is the actor.
                ExecuteUpdater(managers, this.mLoggedInEmployeeId);
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.JoinServiceActive);
        }

        public void ReportBatteryStatus(List<WcfBattery> statuses)
        {
            ExecuteRequest(ConditionLocations.ReportBatteryStatus, () =>
            {
                ExecuteDeviceUpdater(new BatteryServiceUpdater(statuses, this.mLocationId), -1);
            }, LoggedInValidationTypes.Device);
        }

        public WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool)
        {
            return ExecuteRequest(ConditionLocations.AddDefaultTool, () =>
            {
                ExecuteDeviceUpdater(new DefaultToolServiceUpdater(new List<WcfDefaultTool> { defaultTool }), -1);
                return defaultTool;
            }, LoggedInValidationTypes.Device);
        }

        public void FileTransferComplete(WcfFileTransferRequest request)
        {
            ExecuteRequest(ConditionLocations.FileTransferComplete, () =>
            {
                // The completion is forwarded as a callback to every connected admin, with no
                // database write.
                mMediator.SendCallbacksToAllAdmins(new FileTransferCompleteCallback[] { new FileTransferCompleteCallback(request) });
            }, LoggedInValidationTypes.Device);
        }

        public void ReportSession(WcfSession session)
        {
            ExecuteRequest(ConditionLocations.ReportSession, () =>
            {
                ExecuteDeviceUpdater(new SessionServiceUpdater(session), -1);
            }, LoggedInValidationTypes.Device);
        }

        /// <summary>
        /// Builds a full snapshot of one tool on a single connection: the tool, its issued record,
        /// maintenances, statuses and kit children. UpdateIssuedTool is set so the receiving side
        /// applies the issued record too.
        /// </summary>
        public WcfToolUpdate GetToolUpdate(int toolId)
        {
            return ExecuteRequest(ConditionLocations.GetToolUpdate, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfToolUpdate
                    {
                        ToolID = toolId,
                        Tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(toolId),
                        UpdateIssuedTool = true,
                        IssuedTool = new IssuedToolDb(dbConnection).GetById(toolId),
                        ToolMaintenances = new WcfToolMaintenanceGetter(dbConnection).FilterByToolId(toolId).ToArray(),
                        ToolStatuses = new WcfToolStatusGetter(dbConnection).FilterByToolId(toolId).ToArray(),
                        KitTools = new WcfToolsParentChildGetter(dbConnection).FilterByParentId(toolId).ToArray()
                    };
                }
            }, LoggedInValidationTypes.Device);
        }

        public void ToolResponsibilityUpdateComplete(int toolId)
        {
            ExecuteRequest(ConditionLocations.FileTransferComplete, () =>
            {
                // The same callback array, tagged with this device's location, is broadcast to all
                // admins and all devices.
                var callbacks = new ToolResponsibilityUpdateCompleteCallback[] { new ToolResponsibilityUpdateCompleteCallback(toolId, this.mLocationId) };
                mMediator.SendCallbacksToAllAdmins(callbacks);
                mMediator.SendCallbacksToAllDevices(callbacks);
            }, LoggedInValidationTypes.Device);
        }

        public WcfPocket UpdatePocket(WcfPocket update)
        {
            return ExecuteRequest(ConditionLocations.UpdatePocket, () =>
            {
                ExecuteDeviceUpdater(new PocketServiceUpdater(update), -1);
                return update;
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfCompartmentUpdate> UpdateCompartment(List<WcfCompartmentUpdate> update)
        {
            return ExecuteRequest(ConditionLocations.UpdateCompartment, () =>
            {
                ExecuteDeviceUpdater(new CompartmentServiceUpdater(update), -1);
                return update;
            }, LoggedInValidationTypes.Device);
        }

        public void UpdateDrawerRois(WcfDeviceDrawerSyncInfo update)
        {
            ExecuteRequest(ConditionLocations.UpdateDrawerRois, () =>
            {
                ExecuteDeviceUpdater(new RoiServiceUpdater(update, this.mLocationId), -1);
            }, LoggedInValidationTypes.Device);
        }

        public WcfDeviceUpdate DeviceUpdate(WcfDeviceUpdate update)
        {
            return ExecuteRequest(ConditionLocations.DeviceUpdate, () =>
            {
                ExecuteDeviceUpdater(new DeviceServiceUpdater(update, mMediator.UserDefinedFieldCache, false), -1);
                return update;
            }, LoggedInValidationTypes.Device);
        }

        /// <summary>
        /// An empty tag returns null without opening the database. A tag that names a tracking bag
        /// is resolved to that bag before any tool id is considered; a tag with neither, or an
        /// unknown tag, gives null.
        /// </summary>
        public ITagLookupResult TagLookup(string tag)
        {
            return ExecuteRequest<ITagLookupResult>(ConditionLocations.TagLookup, () =>
            {
                if (string.IsNullOrEmpty(tag))
                {
                    return null;
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    WcfTag wcfTag = new TagDb(dbConnection).GetByTag(tag);
                    if (wcfTag != null)
                    {
                        if (wcfTag.TrackingID.HasValue)
                        {
                            return new WcfTrackingBagGetter(dbConnection).GetByPrimaryKey(wcfTag.TrackingID.Value);
                        }
                        if (wcfTag.ToolId.HasValue)
                        {
                            return new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache).GetByPrimaryKey(wcfTag.ToolId.Value);
                        }
                    }
                }
                return null;
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfIssueRuleStat> GetEmployeeIssuedInfo(int employeeId)
        {
            return ExecuteRequest(ConditionLocations.GetEmployeeIssuedInfo, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // Issue-rule statistics are scoped to the calling device's location, not to
                    // any location passed by the client.
                    return new IssueRuleDb(dbConnection).GetIssueRuleIssuedStats(employeeId, this.mLocationId);
                }
            }, LoggedInValidationTypes.Device);
        }

        public List<WcfIssueRuleStat> GetEmployeeAvailableAssignedToolInfo(int employeeId)
        {
            return ExecuteRequest(ConditionLocations.GetEmployeeAvailableAssignedToolInfo, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new IssueRuleDb(dbConnection).GetIssueRuleAssignedNotIssuedStats(employeeId, this.mLocationId);
                }
            }, LoggedInValidationTypes.Device);
        }

        /// <summary>
        /// Unlike ExecuteUpdater, this hands the employee id straight to the mediator with no
        /// override logic and no -1 check, so device-reported data can be written without a
        /// logged-in employee.
        /// </summary>
        private void ExecuteDeviceUpdater(IServiceUpdateManager updater, int employeeId)
        {
            mMediator.ExecuteUpdater(updater, employeeId);
        }

        /// <summary>
        /// Common entry point. Validation runs inside the client-operation wrapper. Device-bound or
        /// joining sessions then wait up to 20000 ms (20 s) for the mediator's shared semaphore,
        /// which the finally block always releases, so device sessions run their requests one at a
        /// time. Admin-only sessions invoke the request directly without waiting.
        /// </summary>
        private T ExecuteRequest<T>(ConditionLocations location, Func<T> request, LoggedInValidationTypes validateMode = LoggedInValidationTypes.Device)
        {
            return ClientOperationWrapper.TryClientRequest<T>(location, () =>
            {
                ValidateLoggedIn(location, validateMode);
                if (this.mLocationId != -1 || this.mDeviceEmployeeId != -1)
                {
                    if (!mMediator.DeviceUpdateDbSemaphore.WaitOne(20000))
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.SemaphoreTimeout, location, "device update db semaphore timeout"));
                    }
                    try
                    {
                        return request.Invoke();
                    }
                    finally
                    {
                        mMediator.DeviceUpdateDbSemaphore.Release();
                    }
                }
                return request.Invoke();
            });
        }

        /// <summary>
        /// Adapts a void request to the generic overload by returning null, so both overloads share
        /// the validation and semaphore handling.
        /// </summary>
        private void ExecuteRequest(ConditionLocations location, Action request, LoggedInValidationTypes validateMode = LoggedInValidationTypes.Device)
        {
            this.ExecuteRequest<object>(location, () =>
            {
                request.Invoke();
                return null;
            }, validateMode);
        }

        /// <summary>
        /// Any flag in the mode that matches the session's state passes; the flags combine as
        /// alternatives, not requirements. Example: with Device | Employee, mLocationId -1 and
        /// logged-in 7, the Employee test passes. Only DeviceAndEmployeeLogIn needs both a device
        /// location and a logged-in employee. Failure raises ValidationRequired with the mode's
        /// name.
        /// </summary>
        private void ValidateLoggedIn(ConditionLocations location, LoggedInValidationTypes validateMode)
        {
            if (validateMode == LoggedInValidationTypes.None)
            {
                return;
            }
            if (this.mLocationId != -1 && validateMode.HasFlag(LoggedInValidationTypes.Device))
            {
                return;
            }
            if (this.mLoggedInEmployeeId != -1 && validateMode.HasFlag(LoggedInValidationTypes.Employee))
            {
                return;
            }
            if (this.mDeviceEmployeeId != -1 && validateMode.HasFlag(LoggedInValidationTypes.JoinServiceActive))
            {
                return;
            }
            if (validateMode.HasFlag(LoggedInValidationTypes.DeviceAndEmployeeLogIn) && this.mLocationId != -1 && this.mLoggedInEmployeeId != -1)
            {
                return;
            }
            throw new ToolControlException(new ConditionInfo(ConditionCodes.ValidationRequired, location, validateMode.ToString()));
        }

        public WcfDropOffDeviceLogInInfo LogIn(AuthenticationCredentialTypes credentialType, string credential1, string credential2)
        {
            return ExecuteRequest<WcfDropOffDeviceLogInInfo>(ConditionLocations.DropOffLogIn, () =>
            {
                // The previous login is cleared first, so every failed attempt leaves the device
                // logged out.
                this.mLoggedInEmployeeId = -1;
                Common.Log.Write(string.Format("Log in attempt @ {0}: credentialType {1}: {2}", GetDeviceIdentifierString(), credentialType, credential1));
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    WcfEmployee employee = GetEmployeeByCredentials(dbConnection, credentialType, credential1, credential2);
                    if (employee == null)
                    {
                        Common.Log.Write("Log in attempt @ " + GetDeviceIdentifierString() + " failed: no employee found");
                        // Failed logins return null instead of throwing, so the device treats an
                        // unknown employee or missing permission as a rejected login without a
                        // fault.
                        return null;
                    }
                    bool[] permissions = new ProfileDb(dbConnection, true).GetEmployeeCombinedPermissions(employee.Id, this.mLocationId);
                    // The combined permission array is indexed by the Permissions enum value,
                    // checked at the device's own location.
                    if (!permissions[(int)Permissions.DropOffDeviceLogIn])
                    {
                        Common.Log.Write(string.Format("Log in attempt @ {0} failed: no permission for employee {1}/{2}", GetDeviceIdentifierString(), employee.Id, employee.DisplayName));
                        return null;
                    }
                    // The configuration applied to this device's location is sent back with the
                    // employee and permissions, and the employee is recorded as logged in only
                    // after every check has passed.
                    WcfConfig configuration = new WcfConfigGetter(dbConnection).GetAppliedConfigForLocationId(this.mLocationId);
                    this.mLoggedInEmployeeId = employee.Id;
                    Common.Log.Write("Log in attempt @ " + GetDeviceIdentifierString() + " succeeded");
                    return new WcfDropOffDeviceLogInInfo { Employee = employee, Permissions = permissions, Configuration = configuration };
                }
            }, LoggedInValidationTypes.Device);
        }

        public WcfPersonalTool[] GetPersonalToolDropOffCandidatesList(int employeeId)
        {
            return ExecuteRequest(ConditionLocations.PersonalToolDropOffCandidatesList, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfPersonalToolGetter(dbConnection).FilterByOwnerIdAndDropOffCandidate(employeeId).ToArray();
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        public WcfTrackingBag[] TrackingBagPickupListGet()
        {
            return ExecuteRequest(ConditionLocations.TrackingBagPickupListGet, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // Lists bags at this device's location, leaving out those with the in-transit
                    // status.
                    return new WcfTrackingBagGetter(dbConnection).FilterByToolInProcessLocationIdAndNotToolStatus(this.mLocationId, ToolStatuses.InTransit).ToArray();
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        public List<(WcfToolInProcess, WcfToolDisplay, WcfPersonalTool)> ToolsInProcessWithToolFilterByLocationId(int locationId)
        {
            return ExecuteRequest(ConditionLocations.ToolsInProcessWithToolFilterByLocationId, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    List<WcfToolInProcess> toolsInProcess = new WcfToolInProcessGetter(dbConnection).FilterByLocationId(locationId);
                    WcfToolDisplayGetter toolDisplayGetter = new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache);
                    WcfPersonalToolGetter personalToolGetter = new WcfPersonalToolGetter(dbConnection);
                    // Each process record is paired with its tool display or personal tool,
                    // whichever id is set; the other slot is null.
                    return toolsInProcess.Select(tip => (tip,
                        tip.ToolID.HasValue ? toolDisplayGetter.GetByPrimaryKey(tip.ToolID.Value) : null,
                        tip.PersonalToolID.HasValue ? personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value) : null)).ToList();
                }
            }, LoggedInValidationTypes.Device);
        }

        /// <summary>
        /// Convenience overload: the update list is built by a deferred lambda, so the database
        /// reads in GetToolsInProcessUpdates run only inside ExecuteRequest, after validation and
        /// under the semaphore.
        /// </summary>
        private void ToolsInProcessUpdate(Func<List<ToolInProcessUpdate>> updatesGetter, List<WcfToolStatusUpdate> nonProcessStatusUpdates, ToolStatuses? processStatus, string bagTag, Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, int? updateIssuedToEmployeeId, int? updateIssuedLocationId, bool clearIssuedLocationId, bool isDeleting, ConditionLocations conditionLocation, DateTime eventTime, bool isFromDevice = true)
        {
            ToolsInProcessUpdate(() => GetToolsInProcessUpdates(updatesGetter, nonProcessStatusUpdates, processStatus, bagTag, logGetter, updateIssuedToEmployeeId, updateIssuedLocationId, clearIssuedLocationId, isDeleting, eventTime), conditionLocation, isFromDevice);
        }

        /// <summary>
        /// An empty manager list is logged and skipped instead of sent to the mediator.
        /// Device-originated requests need both a device location and a logged-in employee; others
        /// need only a logged-in employee.
        /// </summary>
        private void ToolsInProcessUpdate(Func<List<IServiceUpdateManager>> serviceUpdatesGetter, ConditionLocations conditionLocation, bool isFromDevice = true)
        {
            ExecuteRequest(conditionLocation, () =>
            {
                List<IServiceUpdateManager> managers = serviceUpdatesGetter.Invoke();
                if (managers.Count == 0)
                {
                    Common.Log.Write(string.Format("Unexpected empty update: {0}={1}; {2}; ", nameof(mLoggedInEmployeeId), this.mLoggedInEmployeeId, GetDeviceIdentifierString()));
                    return;
                }
                // The logged-in employee is passed as the override, so on a device session the
                // actor is that employee and on an admin session it is the same id anyway.
                ExecuteUpdater(managers, this.mLoggedInEmployeeId);
            }, isFromDevice ? LoggedInValidationTypes.DeviceAndEmployeeLogIn : LoggedInValidationTypes.Employee);
        }

        /// <summary>
        /// Builds the managers in a fixed order: one personal tool updater per personal tool, then
        /// a single status request updater, then the tools-in-process updater. The status list is
        /// the caller's non-process statuses followed by the set and clear entries for the process
        /// status of each tool id.
        /// </summary>
        private List<IServiceUpdateManager> GetToolsInProcessUpdates(Func<List<ToolInProcessUpdate>> updatesGetter, List<WcfToolStatusUpdate> nonProcessStatusUpdates, ToolStatuses? processStatus, string bagTag, Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, int? updateIssuedToEmployeeId, int? updateIssuedLocationId, bool clearIssuedLocationId, bool isDeleting, DateTime eventTime)
        {
            List<ToolInProcessUpdate> updates = updatesGetter.Invoke();
            List<WcfToolInProcess> toolsInProcess = updates.Where(u => u.ToolInProcess != null).Select(u => u.ToolInProcess).ToList();
            List<WcfToolStatusUpdate> statusUpdates = (nonProcessStatusUpdates ?? new List<WcfToolStatusUpdate>()).Concat(ToolInProcessUpdate.CreateProcessToolStatusUpdates(updates, processStatus, this.mLoggedInEmployeeId, eventTime)).ToList();
            List<WcfPersonalTool> personalTools = PersonalProcessToolsStatusUpdate(updates, processStatus);
            Common.Log.Write(string.Format("ToolsInProcess update request for {0} tools, {1} status changes, ", toolsInProcess.Count, statusUpdates.Count) + string.Format("{0} personal tool updates, bagtag = {1} from location {2}", personalTools.Count, bagTag, GetDeviceIdentifierString()));
            List<IServiceUpdateManager> managers = personalTools.Select(pt => new PersonalToolServiceUpdater(pt, false)).ToList<IServiceUpdateManager>();
            managers.Add(new ToolStatusRequestServiceUpdater(statusUpdates, mMediator.ProcessToolStatusChangeRequestsForNotifications));
            managers.Add(new ToolsInProcessServiceUpdater(toolsInProcess, bagTag, logGetter, updateIssuedToEmployeeId, updateIssuedLocationId, clearIssuedLocationId, this.mLocationId, isDeleting));
            return managers;
        }

        private List<WcfPersonalTool> PersonalProcessToolsStatusUpdate(List<ToolInProcessUpdate> updates, ToolStatuses? newProcessStatus)
        {
            // A null update list is treated as empty, and the connection is still opened.
            updates = updates ?? new List<ToolInProcessUpdate>(0);
            using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
            {
                dbConnection.Open();
                WcfPersonalToolGetter personalToolGetter = new WcfPersonalToolGetter(dbConnection);
                return updates.Where(u => u.PersonalToolId.HasValue).Select(u =>
                {
                    WcfPersonalTool personalTool = personalToolGetter.GetByPrimaryKey(u.PersonalToolId.Value);
                    // Every process status is stripped from the personal tool before the new one,
                    // if any, is added. Example: statuses {X, P1} with P1 a process status, X not,
                    // and new status P2 become {X, P2}; with no new status they become {X}.
                    List<ToolStatuses> statuses = personalTool.Statuses.Except(EnumHelpers.ValuesWhereTrue<ToolStatuses>(ts => ts.IsToolProcessStatus())).ToList();
                    if (newProcessStatus.HasValue)
                    {
                        statuses.Add(newProcessStatus.Value);
                    }
                    personalTool.Statuses = statuses.ToArray();
                    return personalTool;
                }).ToList();
            }
        }

        private List<ToolInProcessUpdate> CreateUpdatesFromExisting_ProcessId(List<int> processIds, ConditionLocations conditionLocation, Action<WcfToolInProcess, DbConnection> updateAction)
        {
            // Looks up existing process records by their own primary key; with no create function,
            // any missing id raises NotFound.
            return CreateUpdatesFromExisting(processIds, conditionLocation, updateAction, null, (getter, dbConnection, id) => getter.GetByPrimaryKey(id));
        }

        private List<ToolInProcessUpdate> CreateUpdatesFromExisting_ToolId(List<int> toolIds, List<int> personalToolIds, ConditionLocations conditionLocation, Func<int, WcfToolInProcess> createToolFunc, Func<int, WcfToolInProcess> createPersonalToolFunc, Action<WcfToolInProcess, DbConnection> updateAction)
        {
            // Tool ids are resolved before personal tool ids, so the result lists tool updates
            // first. Each id falls back to its create function when no process record exists.
            List<ToolInProcessUpdate> updates = CreateUpdatesFromExisting(toolIds, conditionLocation, updateAction, createToolFunc, (getter, dbConnection, id) => getter.GetByToolId(id));
            updates.AddRange(CreateUpdatesFromExisting(personalToolIds, conditionLocation, updateAction, createPersonalToolFunc, (getter, dbConnection, id) => getter.GetByPersonalToolId(id)));
            return updates;
        }

        /// <summary>
        /// A null id list yields an empty result without opening a connection. Each id is resolved
        /// through getterFunc or else createFunc; a null from both aborts the whole batch with
        /// NotFound before anything is written. updateAction runs on each record with the open
        /// connection so callbacks can make extra lookups.
        /// </summary>
        private List<ToolInProcessUpdate> CreateUpdatesFromExisting(List<int> processIds, ConditionLocations conditionLocation, Action<WcfToolInProcess, DbConnection> updateAction, Func<int, WcfToolInProcess> createFunc, Func<WcfToolInProcessGetter, DbConnection, int, WcfToolInProcess> getterFunc)
        {
            List<WcfToolInProcess> toolsInProcess = new List<WcfToolInProcess>();
            if (processIds != null)
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    WcfToolInProcessGetter getter = new WcfToolInProcessGetter(dbConnection);
                    foreach (int id in processIds)
                    {
                        WcfToolInProcess toolInProcess = getterFunc.Invoke(getter, dbConnection, id) ?? createFunc?.Invoke(id);
                        if (toolInProcess == null)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound, conditionLocation, "ToolInProcess Not Found"));
                        }
                        updateAction?.Invoke(toolInProcess, dbConnection);
                        toolsInProcess.Add(toolInProcess);
                    }
                }
            }
            return ToolInProcessUpdate.GetUpdates(toolsInProcess);
        }

        public List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment, List<WcfToolStatusUpdate> statusUpdates, string bagTag)
        {
            // One timestamp is shared by the new records and the status updates, so every entry
            // from this drop-off carries the same time.
            DateTime eventTime = DateTime.UtcNow;
            toolIds = toolIds ?? new List<int>(0);
            personalToolIds = personalToolIds ?? new List<int>(0);
            List<WcfToolInProcess> updates = null;
            // New records use Id -1, start at this device's location and compartment, and make the
            // logged-in employee both originator and responsible employee.
            WcfToolInProcess createToolInProcess(int? toolId, int? personalToolId)
            {
                return new WcfToolInProcess
                {
                    Id = -1,
                    PersonalToolID = personalToolId,
                    ToolID = toolId,
                    OriginatorID = this.mLoggedInEmployeeId,
                    RespEmpId = this.mLoggedInEmployeeId,
                    LocationId = this.mLocationId,
                    StartTime = eventTime,
                    TrackingID = null,
                    Compartment = compartment
                };
            }
            ToolsInProcessUpdate(() =>
            {
                // The list is captured in the outer variable so the method can return the records
                // it built; it is assigned only when the deferred lambda runs.
                updates = toolIds.Select(id => createToolInProcess(id, null)).Concat(personalToolIds.Select(id => createToolInProcess(null, id))).ToList();
                return ToolInProcessUpdate.GetUpdates(updates);
            }, statusUpdates, ToolStatuses.DroppedOff, bagTag, ToolsInProcessChangeLogger.LogChanges_DroppedOff, null, this.mLocationId, false, false, ConditionLocations.DropOffTools, eventTime, true);
            return updates;
        }

        public void PickUpTools(List<int> processIds, List<WcfToolStatusUpdate> statusUpdates)
        {
            // Picked-up records move to the logged-in employee at this device, leave their
            // compartment, and get the InTransit process status.
            ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ProcessId(processIds, ConditionLocations.PickUpTools, (tip, _) =>
            {
                tip.RespEmpId = this.mLoggedInEmployeeId;
                tip.LocationId = this.mLocationId;
                tip.Compartment = null;
            }), statusUpdates, ToolStatuses.InTransit, null, ToolsInProcessChangeLogger.LogChanges_PickedUp, null, null, false, false, ConditionLocations.PickUpTools, DateTime.UtcNow, true);
        }

        /// <summary>
        /// Handles two groups in one validated request and one updater call, with the same update
        /// action and timestamp for both. Confirmed records get the Confirmed status and are issued
        /// to the logged-in employee at this location. Not-in-bag records get only the caller's
        /// status updates, lose all process statuses, and are deleted. Validation requires only an
        /// employee.
        /// </summary>
        public void ConfirmTools(List<int> confirmedProcessIds, List<int> notInBagProcessIds, List<WcfToolStatusUpdate> statusUpdates)
        {
            ToolsInProcessUpdate(() =>
            {
                DateTime eventTime = DateTime.UtcNow;
                Action<WcfToolInProcess, DbConnection> updateAction = (tip, _) =>
                {
                    tip.RespEmpId = this.mLoggedInEmployeeId;
                    tip.LocationId = this.mLocationId;
                    tip.TrackingID = null;
                    tip.Compartment = null;
                };
                List<IServiceUpdateManager> managers = GetToolsInProcessUpdates(() => CreateUpdatesFromExisting_ProcessId(confirmedProcessIds, ConditionLocations.ConfirmTools, updateAction), null, ToolStatuses.Confirmed, null, ToolsInProcessChangeLogger.LogChanges_Confirmed, this.mLoggedInEmployeeId, this.mLocationId, false, false, eventTime);
                managers.AddRange(GetToolsInProcessUpdates(() => CreateUpdatesFromExisting_ProcessId(notInBagProcessIds, ConditionLocations.ConfirmTools, updateAction), statusUpdates, null, null, ToolsInProcessChangeLogger.LogChanges_NotConfirmed, null, null, false, true, eventTime));
                return managers;
            }, ConditionLocations.ConfirmTools, false);
        }

        public List<WcfToolInProcess> DeliveringTools(List<int> toolIds, List<int> personalToolIds, int courierId, int destinationEmpId, int destinationLocationId, bool isFromDevice)
        {
            DateTime eventTime = DateTime.UtcNow;
            List<ToolInProcessUpdate> updates = null;
            // Records created for delivery have no location yet; the update action below fills it
            // in.
            WcfToolInProcess createToolInProcess(int? toolId, int? personalToolId)
            {
                return new WcfToolInProcess { Id = -1, ToolID = toolId, PersonalToolID = personalToolId, StartTime = eventTime, OriginatorID = this.mLoggedInEmployeeId };
            }
            ToolsInProcessUpdate(() =>
            {
                WcfIssuedToolGetter issuedGetter = null;
                WcfToolGetter toolGetter = null;
                WcfPersonalToolGetter personalToolGetter = null;
                WcfEmployeeGetter employeeGetter = null;
                // Existing process records are reused by tool or personal tool id; tools without
                // one get a new record, which the same update action then fills in.
                updates = CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.DeliveringTools, id => createToolInProcess(id, null), id => createToolInProcess(null, id), (tip, dbConnection) =>
                {
                    tip.Compartment = null;
                    tip.DestEmpId = destinationEmpId;
                    tip.DestLocationId = destinationLocationId;
                    // A device session stamps its own location. Otherwise a record without a
                    // location takes the tool's issued location, or its home location when it is
                    // not issued, and a personal tool takes its owner's home location.
                    if (this.mLocationId > 0)
                    {
                        tip.LocationId = this.mLocationId;
                    }
                    if (tip.LocationId <= 0)
                    {
                        if (tip.ToolID.HasValue)
                        {
                            // Getters are created once per request and shared across all records,
                            // because this action runs once per id.
                            if (issuedGetter == null)
                            {
                                issuedGetter = new WcfIssuedToolGetter(dbConnection);
                            }
                            if (toolGetter == null)
                            {
                                toolGetter = new WcfToolGetter(dbConnection);
                            }
                            tip.LocationId = issuedGetter.GetByPrimaryKey(tip.ToolID.Value)?.LocationId ?? toolGetter.GetByPrimaryKey(tip.ToolID.Value).HomeLocationID;
                        }
                        else
                        {
                            if (employeeGetter == null)
                            {
                                employeeGetter = new WcfEmployeeGetter(dbConnection);
                            }
                            if (personalToolGetter == null)
                            {
                                personalToolGetter = new WcfPersonalToolGetter(dbConnection);
                            }
                            tip.LocationId = employeeGetter.GetByPrimaryKey(personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value).OwnerId).HomeLocationId;
                        }
                    }
                    // The courier becomes the responsible employee and any bag link is cleared.
                    tip.RespEmpId = courierId;
                    tip.TrackingID = null;
                });
                return updates;
            }, null, ToolStatuses.InTransit, null, ToolsInProcessChangeLogger.LogChanges_Delivering, courierId, this.mLocationId <= 0 ? (int?)null : this.mLocationId, false, false, ConditionLocations.DeliveringTools, eventTime, isFromDevice);
            // Returns the process records as the updaters received them, including those created
            // above with Id -1.
            return updates.Select(u => u.ToolInProcess).ToList();
        }

        public void ToolsWaitingToBeReceived(int compartment, int destinationEmployeeId, List<int> processIds)
        {
            // Records placed in a compartment at this device are assigned to the destination
            // employee, who is also passed as the issued-to employee, with the WaitingToBeReceived
            // status.
            ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ProcessId(processIds, ConditionLocations.ToolsWaitingToBeReceived, (tip, _) =>
            {
                tip.Compartment = compartment;
                tip.LocationId = this.mLocationId;
                tip.RespEmpId = destinationEmployeeId;
            }), null, ToolStatuses.WaitingToBeReceived, null, ToolsInProcessChangeLogger.LogChanges_WaitingToBeReceived, destinationEmployeeId, this.mLocationId, false, false, ConditionLocations.ToolsWaitingToBeReceived, DateTime.UtcNow, true);
        }

        public void ReceiveTools(List<int> toolIds, List<int> personalToolIds)
        {
            // No process status is set, so every process status is cleared. The records are
            // deleted, the tools are issued to the logged-in employee at this location, and
            // clearIssuedLocationId is true.
            ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.ReceiveTools, null, null, null),
                null, null, null, ToolsInProcessChangeLogger.LogChanges_Received, this.mLoggedInEmployeeId, this.mLocationId, true, true, ConditionLocations.ReceiveTools, DateTime.UtcNow, true);
        }

        public void CompleteToolProcesses(List<int> toolIds, List<int> personalToolIds, bool isFromDevice)
        {
            // Deletes the process records and clears every process status without changing who the
            // tools are issued to.
            ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.CompleteToolProcesses, null, null, null),
                null, null, null, ToolsInProcessChangeLogger.LogChanges_Completed, null, null, false, true, ConditionLocations.CompleteToolProcesses, DateTime.UtcNow, isFromDevice);
        }

        /// <summary>
        /// Runs outside ExecuteRequest and needs no validation; the device binding stays, so the
        /// device can take the next login.
        /// </summary>
        public void LogOut()
        {
            Common.Log.Write(string.Format("Log out employee {0} @ {1}", this.mLoggedInEmployeeId, GetDeviceIdentifierString()));
            this.mLoggedInEmployeeId = -1;
        }

        public WcfToolDisplay[] GetToolsByTrackingId(int id)
        {
            return ExecuteRequest(ConditionLocations.GetToolsByTrackingId, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache).FilterByTrackingId(id).ToArray();
                }
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public WcfPersonalTool[] PersonalToolsGetByTrackingId(int trackingId)
        {
            return ExecuteRequest(ConditionLocations.PersonalToolsGetByTrackingId, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfPersonalToolGetter(dbConnection).FilterByTrackingId(trackingId).ToArray();
                }
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public WcfEmployee[] GetEmployeesWithIssuedTools()
        {
            return ExecuteRequest(ConditionLocations.GetEmployeesWithIssuedTools, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // The logged-in employee id is passed to the query as its only argument.
                    return new EmployeeDb(dbConnection, true).GetDistinctEmployeesWithIssuedTools(this.mLoggedInEmployeeId).ToArray();
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        public WcfTrackingBag TrackingBagGet(string tag)
        {
            return ExecuteRequest<WcfTrackingBag>(ConditionLocations.TrackingBagGet, () =>
            {
                // An empty tag returns null without opening the database.
                if (string.IsNullOrEmpty(tag))
                {
                    return null;
                }
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfTrackingBagGetter(dbConnection).GetByTag(tag);
                }
            }, LoggedInValidationTypes.Device | LoggedInValidationTypes.Employee);
        }

        public List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId)
        {
            return ExecuteRequest(ConditionLocations.ToolsInProcessFilterByLocationIdOrDestLocationId, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    return new WcfToolInProcessGetter(dbConnection).FilterByLocationIdOrDestLocationId(locationId);
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        public List<(WcfToolInProcess, WcfToolDisplay, WcfPersonalTool)> ToolsInProcessFilterByDestLocationId(int destLocationId)
        {
            return ExecuteRequest(ConditionLocations.ToolsInProcessFilterByDestLocationId, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    List<WcfToolInProcess> toolsInProcess = new WcfToolInProcessGetter(dbConnection).FilterByDestLocationId(destLocationId);
                    WcfToolDisplayGetter toolDisplayGetter = new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache);
                    WcfPersonalToolGetter personalToolGetter = new WcfPersonalToolGetter(dbConnection);
                    return toolsInProcess.Select(tip => (tip,
                        tip.ToolID.HasValue ? toolDisplayGetter.GetByPrimaryKey(tip.ToolID.Value) : null,
                        tip.PersonalToolID.HasValue ? personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value) : null)).ToList();
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        public bool ValidateAvailableTag(string tag)
        {
            return ExecuteRequest(ConditionLocations.ValidateAvailableTag, () =>
            {
                using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // Tag rules live in the tools-in-process updater, so tag checks here and in
                    // the updates apply the same rules; any error is raised as a validation
                    // exception and success returns true.
                    List<ValidationError> validationErrors = ToolsInProcessUpdater.ValidateBagTag(dbConnection, tag);
                    if (validationErrors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.ValidateAvailableTag, validationErrors);
                    }
                    return true;
                }
            }, LoggedInValidationTypes.DeviceAndEmployeeLogIn);
        }

        /// <summary>
        /// Runs outside ExecuteRequest, so no login validation or semaphore applies. The transfer
        /// request comes from the current operation context, and its stream token is the only gate
        /// before the data reaches the mediator.
        /// </summary>
        public void PushFile(Stream data)
        {
            ClientOperationWrapper.TryClientRequest(ConditionLocations.PushFile, () =>
            {
                WcfFileTransferRequest request = GenericContext<WcfFileTransferRequest>.Current.Value;
                if (!new StreamingJwtManager(request.StreamToken).IsValid)
                {
                    Common.Log.Write(Common.Log.Type.Warning, "Client " + ServiceTools.GetClientIpAddress() + " requested file push with invalid token: " + (request?.LogInfo() ?? "null"));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.PushFile));
                }
                Common.Log.Write("Client " + ServiceTools.GetClientIpAddress() + " requested file push: " + (request?.LogInfo() ?? "null"));
                mMediator.PushFile(data, request);
            });
        }

        /// <summary>
        /// The public overload always checks the stream token; only the version download methods
        /// below reach the private overload with the check bypassed.
        /// </summary>
        public Stream PullFile(WcfFileTransferRequest fileInfo)
        {
            return PullFile(fileInfo, false);
        }

        private Stream PullFile(WcfFileTransferRequest fileInfo, bool bypassTokenCheck)
        {
            return ClientOperationWrapper.TryClientRequest<Stream>(ConditionLocations.PullFile, () =>
            {
                if (!bypassTokenCheck && !new StreamingJwtManager(fileInfo.StreamToken).IsValid)
                {
                    Common.Log.Write(Common.Log.Type.Warning, "Client " + ServiceTools.GetClientIpAddress() + " requested file pull with invalid token: " + (fileInfo?.LogInfo() ?? "null"));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.PullFile));
                }
                Common.Log.Write("Client " + ServiceTools.GetClientIpAddress() + " requested file pull: " + (fileInfo?.LogInfo() ?? "null"));
                return mMediator.PullFile(fileInfo);
            });
        }

        public Stream DbStream(WcfDbStreamRequest request, string streamToken)
        {
            return ClientOperationWrapper.TryClientRequest<Stream>(ConditionLocations.DbStream, () =>
            {
                object data;
                // Three paths: a test request without a token returns a fixed string and skips the
                // token check; a local file server request checks the token and logs how long the
                // check, the connection and the data fill took; any other request checks the token
                // and fills the data.
                if (request?.DataType == DbStreamDataTypes.Test && streamToken == null)
                {
                    data = "Hello world";
                }
                else if (request?.DataType == DbStreamDataTypes.LocalFileServer)
                {
                    ThreadPool.GetAvailableThreads(out int workerThreads, out int compPortThreads);
                    Common.Log.Write(string.Format("Available threads: worker threads: {0}; compPortThreads: {1}", workerThreads, compPortThreads));
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    try
                    {
                        if (!new StreamingJwtManager(streamToken).IsValid)
                        {
                            Common.Log.Write(Common.Log.Type.Warning, "Client " + ServiceTools.GetClientIpAddress() + " requested DbStream with invalid token");
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.DbStream));
                        }
                        // The stopwatch readings are cumulative milliseconds from the start, so
                        // each logged value is a point in time, not a step duration.
                        long tokenValidatedTime = stopwatch.ElapsedMilliseconds;
                        long dbOpenedTime;
                        using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                        {
                            dbConnection.Open();
                            dbOpenedTime = stopwatch.ElapsedMilliseconds;
                            data = DbStreamRequestFiller.FillRequest(request, dbConnection, mMediator.UserDefinedFieldCache);
                        }
                        Common.Log.Write(string.Format("lfs token validated @ {0}, db open @ {1}, data filled @ {2} (msec)", tokenValidatedTime, dbOpenedTime, stopwatch.ElapsedMilliseconds));
                    }
                    finally
                    {
                        stopwatch.Stop();
                    }
                }
                else
                {
                    if (!new StreamingJwtManager(streamToken).IsValid)
                    {
                        Common.Log.Write(Common.Log.Type.Warning, "Client " + ServiceTools.GetClientIpAddress() + " requested DbStream with invalid token");
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.DbStream));
                    }
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
                    {
                        dbConnection.Open();
                        data = DbStreamRequestFiller.FillRequest(request, dbConnection, mMediator.UserDefinedFieldCache);
                    }
                }
                // Whatever the branch produced is serialized with the service info captured at
                // construction.
                return StreamHelpers.CreateStream<object>(data, this.mServiceInfo);
            });
        }

        public Stream DownloadAdminUpdate()
        {
            // Version downloads skip the token check and name the file by the version string, so a
            // client can fetch updates before it holds a token.
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.AdminUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadAdminUpdateLocalUser()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.AdminUpdateLocalUser, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadDeviceUpdate()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.DeviceUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadToolCribUpdate()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.ToolCribUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadKioskUpdate()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.KioskUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadPortalUpdate()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.PortalUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream DownloadKeylessEntryUpdate()
        {
            return PullFile(new WcfFileTransferRequest { Type = FileTypes.KeylessEntryUpdate, FileName = "9.18.1.0403" }, true);
        }

        public Stream PullSectionReportData(WcfReportRequestData request, string streamToken)
        {
            return ClientOperationWrapper.TryClientRequest<Stream>(ConditionLocations.PullSectionReportData, () =>
            {
                if (!new StreamingJwtManager(streamToken).IsValid)
                {
                    Common.Log.Write(Common.Log.Type.Warning, "Client " + ServiceTools.GetClientIpAddress() + " requested PullSectionReportData with invalid token: " + (request?.LogInfo(false) ?? "null"));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidToken, ConditionLocations.PullSectionReportData));
                }
                Common.Log.Write(request?.LogInfo(false));
                // The report factory gets the service's connection string through the request
                // object, which overwrites whatever value the client sent.
                request.DbConnectionString = mMediator.DbConnectionString;
                try
                {
                    List<string[]> reportData = ReportFactory.GetReportData(request, null, null);
                    Common.Log.Write("Got data for report from DB.");
                    Stream stream = StreamHelpers.CreateStream<List<string[]>>(reportData, this.mServiceInfo);
                    Common.Log.Write(string.Format("Serialized the report data. ReportId={0}", request.ReportId));
                    return stream;
                }
                catch (ToolControlException)
                {
                    Common.Log.Write(request?.LogInfo(true));
                    throw;
                }
                catch (CultureNotFoundException e)
                {
                    Common.Log.Write(Common.Log.Type.Warning, string.Format("{0}\n{1}", e, request?.LogInfo(true)));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidCulture, ConditionLocations.PullSectionReportData));
                }
                catch (SqlException e)
                {
                    Common.Log.Write(Common.Log.Type.Warning, string.Format("{0}\n{1}", e, request?.LogInfo(true)));
                    if (e.Number == -2)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DbTimeout, ConditionLocations.PullSectionReportData));
                    }
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.DbError, ConditionLocations.PullSectionReportData));
                }
                catch (TimeoutException e)
                {
                    Common.Log.Write(Common.Log.Type.Warning, string.Format("{0}\n{1}", e, request?.LogInfo(true)));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.Timeout, ConditionLocations.PullSectionReportData));
                }
                catch (Exception e)
                {
                    Common.Log.Write(Common.Log.Type.Warning, string.Format("{0}\n{1}", e, request?.LogInfo(true)));
                    throw;
                }
            });
        }

        /// <summary>
        /// Pairs a process record with exactly one identity, either a tool or a personal tool, so
        /// status changes can be routed: tool ids get status updates, personal tool ids get
        /// personal tool updaters.
        /// </summary>
        private class ToolInProcessUpdate
        {
            public int? ToolId { get; }
            public int? PersonalToolId { get; }
            public WcfToolInProcess ToolInProcess { get; set; }

            public ToolInProcessUpdate(WcfToolInProcess toolInProcess) : this(toolInProcess?.ToolID, toolInProcess?.PersonalToolID, toolInProcess)
            {
            }

            /// <summary>
            /// Exactly one id must be set; both or neither throw ArgumentException, which also
            /// applies to a record built through the single-argument constructor.
            /// </summary>
            public ToolInProcessUpdate(int? toolId, int? personalToolId, WcfToolInProcess toolInProcess = null)
            {
                if (toolId.HasValue && personalToolId.HasValue)
                {
                    throw new ArgumentException("Only one id can be defined.");
                }
                if (!toolId.HasValue && !personalToolId.HasValue)
                {
                    throw new ArgumentException("At least one id must be defined.");
                }
                ToolId = toolId;
                PersonalToolId = personalToolId;
                ToolInProcess = toolInProcess;
            }

            public static List<ToolInProcessUpdate> GetUpdates(List<WcfToolInProcess> toolsInProcess)
            {
                // A null input gives an empty list.
                return toolsInProcess?.Select(tip => new ToolInProcessUpdate(tip)).ToList() ?? new List<ToolInProcessUpdate>(0);
            }

            /// <summary>
            /// For each update with a tool id, it emits a set entry for the new process status, if
            /// any, and a clear entry for every other process status. Personal tools are skipped.
            /// Example: with process statuses S1, S2, S3 and new status S2, each tool gets set S2,
            /// clear S1, clear S3; with no new status, it gets three clears.
            /// </summary>
            public static List<WcfToolStatusUpdate> CreateProcessToolStatusUpdates(List<ToolInProcessUpdate> updates, ToolStatuses? newProcessStatus, int respEmpId, DateTime? eventTime = null)
            {
                IEnumerable<ToolStatuses> statusesToRemove = EnumHelpers.ValuesWhereTrue<ToolStatuses>(ts => ts.IsToolProcessStatus()).Where(ts => ts != newProcessStatus);
                // Every entry from one call shares one timestamp, the caller's event time or the
                // current UTC time.
                DateTime statusTime = eventTime ?? DateTime.UtcNow;
                WcfToolStatusUpdate createStatusUpdate(ToolStatuses statusType, int toolId, bool clearing)
                {
                    return new WcfToolStatusUpdate(new WcfToolStatus(toolId, (int)statusType, statusTime, (int?)null, respEmpId, null), respEmpId, StatusLogReasons.None, clearing);
                }
                return updates?.Where(u => u.ToolId.HasValue).SelectMany(u =>
                {
                    List<WcfToolStatusUpdate> statusUpdates = new List<WcfToolStatusUpdate>();
                    if (newProcessStatus.HasValue)
                    {
                        statusUpdates.Add(createStatusUpdate(newProcessStatus.Value, u.ToolId.Value, false));
                    }
                    statusUpdates.AddRange(statusesToRemove.Select(st => createStatusUpdate(st, u.ToolId.Value, true)));
                    return statusUpdates;
                }).ToList() ?? new List<WcfToolStatusUpdate>(0);
            }
        }

        /// <summary>
        /// Flags combine as alternatives in ValidateLoggedIn: a mode passes when the session
        /// satisfies any one flag it contains. None skips the check entirely.
        /// </summary>
        [Flags]
        private enum LoggedInValidationTypes
        {
            None = 0,
            Device = 1,
            JoinServiceActive = 2,
            Employee = 4,
            /// <summary>
            /// Unlike the other flags, this value passes only when a device location and a
            /// logged-in employee are both present.
            /// </summary>
            DeviceAndEmployeeLogIn = 8,
        }
    }
}
