using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Database;
using Database.Update;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ServiceTests
{
    /// <summary>
    /// SystemService as 001 hosts it, on a new database on the SQL Server stand-in: the real Mediator, IDeviceService
    /// (which takes in the admin and drop-off contracts) on the service address and IFileStreamService streamed on the
    /// streaming address. The bindings are ConfigFileUpdater's NetTcp ones without the message security, which needs the
    /// service certificate (AtcCert.pfx) that the repository does not have.
    /// </summary>
    internal sealed class ServiceOnStandIn : IDisposable
    {
        public readonly ServicePreferences Preferences;
        public readonly Mediator Mediator;
        /// <summary>The faults the service sent (a Mono client cannot read them).</summary>
        public readonly RecordingFaults Faults = new RecordingFaults();
        public readonly string Address = "net.tcp://localhost:" + FreePort();
        public readonly string StreamingAddress = "net.tcp://localhost:" + FreePort();
        private readonly ServiceHost mHost;

        public ServiceOnStandIn(string name)
        {
            Preferences = StandInDatabase.Preferences(name);
            Mediator = StandInDatabase.StartMediator(Preferences);
            SystemService.mMediator = Mediator;

            mHost = new ServiceHost(typeof(SystemService));
            mHost.AddServiceEndpoint(typeof(IDeviceService), Binding(), Address);
            mHost.AddServiceEndpoint(typeof(IFileStreamService), StreamingBinding(), StreamingAddress);
            mHost.Description.Behaviors.Add(Faults);
            // The throttling ConfigFileUpdater writes for an overridden preference: Mono's server does not see a client
            // close its session, which stays until its ReceiveTimeout, and its default allows 10 at once.
            Preferences.IsServiceThrottlingOverriden = true;
            mHost.Description.Behaviors.Add(new System.ServiceModel.Description.ServiceThrottlingBehavior { MaxConcurrentSessions = Preferences.ServiceThrottling, MaxConcurrentCalls = Preferences.ServiceThrottling });
            mHost.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on the opening thread: the test's own connections would enlist in it.
            System.Transactions.Transaction.Current = null;
        }

        // The hosts stay open (Retire): a session left idle ends after ReceiveTimeout, which holds the test process at its
        // end (Mono waits for the sessions' threads), so it is shorter than the default 10 minutes.
        public static NetTcpBinding Binding() =>
            new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 2097152, ReaderQuotas = { MaxStringContentLength = 1048576 }, ReceiveTimeout = TimeSpan.FromMinutes(2) };

        public static NetTcpBinding StreamingBinding() =>
            new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 67108864, TransferMode = TransferMode.Streamed, ReaderQuotas = { MaxStringContentLength = 1048576 }, ReceiveTimeout = TimeSpan.FromMinutes(2) };

        public DbConnection OpenDatabase()
        {
            // Mono's ServiceHost.Open and client calls leave an ambient transaction on the calling thread, which the
            // test's own reads and writes would join and never commit (holding the database's write lock).
            System.Transactions.Transaction.Current = null;
            var conn = DalFactory.GetDbConnection(Mediator.DbConnectionString);
            // Mono's WCF leaves an ambient transaction on the thread that opens a host or calls a client channel: the
            // test's own connection does not enlist in it (its writes would stay uncommitted and hold the database).
            using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            {
                conn.Open();
            }
            return conn;
        }

        /// <summary>The test's client factories, aborted at its end: a service thread that waits for a callback's reply ends with its socket.</summary>
        private readonly List<ICommunicationObject> mFactories = new List<ICommunicationObject>();

        private TFactory Kept<TFactory>(TFactory factory) where TFactory : ICommunicationObject
        {
            lock (mFactories)
                mFactories.Add(factory);
            return factory;
        }

        /// <summary>A client channel of contract T (IAdminClientService, IDeviceService, ...) with its callbacks.</summary>
        public T Connect<T>(RecordingCallbacks callbacks) =>
            Kept(Opened(new DuplexChannelFactory<T>(new InstanceContext(callbacks), Binding(), Address))).CreateChannel();

        /// <summary>A client channel for a call the service refuses: the Mono client's wait for the fault ends after a few seconds.</summary>
        public T ConnectForRefusal<T>(RecordingCallbacks callbacks)
        {
            var binding = Binding();
            binding.SendTimeout = TimeSpan.FromSeconds(5);
            return Kept(new DuplexChannelFactory<T>(new InstanceContext(callbacks), binding, Address)).CreateChannel();
        }

        public IFileStreamService ConnectStreaming() =>
            Kept(Opened(new ChannelFactory<IFileStreamService>(StreamingBinding(), StreamingAddress))).CreateChannel();

        /// <summary>
        /// The factory opened here, without the ambient transaction its opening leaves on this thread, as the host's: Mono's
        /// NetTcpBinding always holds a TransactionFlowBindingElement, whose listener and channel factory open a
        /// TransactionScope on Open, complete it on Close and never dispose it (the thread's next scope then fails).
        /// </summary>
        public static TFactory Opened<TFactory>(TFactory factory) where TFactory : ICommunicationObject
        {
            factory.Open();
            System.Transactions.Transaction.Current = null;
            return factory;
        }

        /// <summary>
        /// An employee with a password (there is no first-admin path in the code: a database tool stores the first
        /// one), written with the project's own EmployeeDb and EmployeeAccessDb.
        /// </summary>
        public WcfEmployee AddEmployee(string userName, string password)
        {
            using (var conn = OpenDatabase())
            {
                var employee = new WcfEmployee { FirstName = userName, LastName = "Test", DisplayName = userName + " Test", UserName = userName, HomeLocationId = 1 };
                new EmployeeDb(conn, true).Add(employee);
                var salt = SaltedHasher.GetSalt();
                new EmployeeAccessDb(conn).Add(new WcfEmployeeAccess { EmployeeId = employee.Id, PwSalt = salt, PwHash = SaltedHasher.GetHash(password, salt) });
                return employee;
            }
        }

        public void Dispose()
        {
            lock (mFactories)
                mFactories.ForEach(factory => factory.Abort());
            Retire(mHost);
            Mediator.Dispose();
            // The ambient transaction Mono's WCF left on this thread would take in the next test's connections (one under a
            // scope already completed cannot be cleared, and takes in none).
            try
            {
                System.Transactions.Transaction.Current = null;
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static readonly List<ServiceHost> RetiredHosts = new List<ServiceHost>();

        /// <summary>
        /// Keeps a test's host open until the test process ends: closing or aborting a ServiceHost under Mono can end the
        /// process from its listener threads (ListenerLoopManager sets a disposed wait handle; "Not listening" from a
        /// pending accept).
        /// </summary>
        public static void Retire(ServiceHost host)
        {
            lock (RetiredHosts)
                RetiredHosts.Add(host);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The client's callbacks: each call is recorded with its arguments, for a test to wait on.</summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RecordingCallbacks : IDeviceServiceCallback
    {
        public readonly BlockingCollection<KeyValuePair<string, object[]>> Calls = new BlockingCollection<KeyValuePair<string, object[]>>();

        /// <summary>The arguments of the next call named name, or null when none comes within the timeout.</summary>
        public object[] WaitFor(string name, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Calls.TryTake(out var call, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (call.Key == name)
                    return call.Value;
            }
            return null;
        }

        private void Record(string name, params object[] args) => Calls.Add(new KeyValuePair<string, object[]>(name, args));

        public void OnAuditTypeUpdated(WcfAuditTypeUpdate update) => Record(nameof(OnAuditTypeUpdated), update);
        public void OnAutomationUpdated(WcfAutomation update) => Record(nameof(OnAutomationUpdated), update);
        public void OnCategoryUpdated(WcfCategoryUpdate update) => Record(nameof(OnCategoryUpdated), update);
        public void OnCertificationUpdated(WcfCertification update) => Record(nameof(OnCertificationUpdated), update);
        public void OnCompartmentUpdated(List<WcfCompartmentUpdate> update) => Record(nameof(OnCompartmentUpdated), update);
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> updateList) => Record(nameof(OnDefaultToolsUpdated), updateList);
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo update) => Record(nameof(OnDeviceDrawerSyncUpdated), update);
        public void OnDeviceUpdated(WcfDeviceUpdate update) => Record(nameof(OnDeviceUpdated), update);
        public void OnEmployeeUpdated(WcfEmployeeUpdate update) => Record(nameof(OnEmployeeUpdated), update);
        public void OnEventLogsUpdated(WcfEventLog[] updates) => Record(nameof(OnEventLogsUpdated), updates);
        public void OnFileTransferComplete(WcfFileTransferRequest update) => Record(nameof(OnFileTransferComplete), update);
        public void OnGroupUpdated(WcfGroupUpdate update) => Record(nameof(OnGroupUpdated), update);
        public void OnIssueRuleUpdated(WcfIssueRule update) => Record(nameof(OnIssueRuleUpdated), update);
        public void OnLocalFileServerUpdated(WcfLocalFileServer update) => Record(nameof(OnLocalFileServerUpdated), update);
        public void OnLocationGenericUpdated(WcfLocationGeneric update) => Record(nameof(OnLocationGenericUpdated), update);
        public void OnLocationTemplateUpdated(WcfTemplateUpdate update) => Record(nameof(OnLocationTemplateUpdated), update);
        public void OnLocationUpdated(WcfLocationUpdate update) => Record(nameof(OnLocationUpdated), update);
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType update) => Record(nameof(OnMaintenanceTypeUpdated), update);
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> updateList) => Record(nameof(OnMasterToolsUpdated), updateList);
        public void OnNotificationsUpdated(WcfNotificationUpdate update) => Record(nameof(OnNotificationsUpdated), update);
        public void OnPocketUpdated(WcfPocket update) => Record(nameof(OnPocketUpdated), update);
        public void OnProfileUpdated(WcfProfile update) => Record(nameof(OnProfileUpdated), update);
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate update) => Record(nameof(OnProfilesGrantingUpdated), update);
        public void OnReportUpdated(WcfReport update) => Record(nameof(OnReportUpdated), update);
        public void OnScheduledReportUpdated(WcfScheduledReport update) => Record(nameof(OnScheduledReportUpdated), update);
        public void OnServiceParametersUpdated(WcfServiceParameters update) => Record(nameof(OnServiceParametersUpdated), update);
        public void OnShiftUpdated(WcfShift update) => Record(nameof(OnShiftUpdated), update);
        public void OnStatusTypeUpdated(WcfStatusType update) => Record(nameof(OnStatusTypeUpdated), update);
        public void OnToolResponsibilityUpdateComplete(int toolId, int locationId) => Record(nameof(OnToolResponsibilityUpdateComplete), toolId, locationId);
        public void OnToolUpdated(WcfToolUpdate update) => Record(nameof(OnToolUpdated), update);
        public void OnUnitUpdated(WcfUnit update) => Record(nameof(OnUnitUpdated), update);
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField update) => Record(nameof(OnUserDefinedFieldUpdated), update);
        public void OnVerificationUpdated(WcfVerificationUpdate update) => Record(nameof(OnVerificationUpdated), update);
        public void OnWorkOrderWhiteListUpdated(WcfWorkOrderWhiteListUpdate update) => Record(nameof(OnWorkOrderWhiteListUpdated), update);
        public void OnCustomizationUpdated(WcfCustomizationUpdate update) => Record(nameof(OnCustomizationUpdated), update);
        public void OnFileTransferRequest(WcfFileTransferRequest update) => Record(nameof(OnFileTransferRequest), update);
        public void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId) => Record(nameof(OnIssuedToolChangeUpdate), toolId, employeeId, locationId, locationIdToClear, issuedTime, respEmpId);
        public void OnLocationContactUpdated(WcfIdRelation update) => Record(nameof(OnLocationContactUpdated), update);
        public void OnLocationTreeUpdated(WcfIdRelation[] update) => Record(nameof(OnLocationTreeUpdated), update);
        public void OnPocketChangeUpdate(WcfPocket update, int respEmpId) => Record(nameof(OnPocketChangeUpdate), update, respEmpId);
        public void OnSeatAttendantLoginRequest(int respEmpId) => Record(nameof(OnSeatAttendantLoginRequest), respEmpId);
        public void OnSeatAttendantLogoutRequest(int respEmpId) => Record(nameof(OnSeatAttendantLogoutRequest), respEmpId);
        public void OnSeatSessionCompleteRequest(EventLogInfo eventInfo, int sessionEmpId) => Record(nameof(OnSeatSessionCompleteRequest), eventInfo, sessionEmpId);
        public void OnSeatSessionStartRequest(EventLogInfo eventInfo, int sessionEmpId) => Record(nameof(OnSeatSessionStartRequest), eventInfo, sessionEmpId);
        public void OnToolChangeUpdate(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo) => Record(nameof(OnToolChangeUpdate), updates, respEmpId, eventInfo);
        public void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId) => Record(nameof(OnToolInstanceMasterUpdate), toolId, newMasterToolId, respEmpId);
        public void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor update) => Record(nameof(OnToolQuantityMonitorUpdated), update);
        public void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int respEmpId) => Record(nameof(OnToolResponsibilityUpdate), update, respEmpId);    }
}
