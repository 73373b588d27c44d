using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Database;
using Database.Update;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// An admin client over NetTcp against SystemService, whose Mediator runs on the SQL Server stand-in:
    /// AdminConnect gives the connection info, AdminLogIn refuses a wrong password and accepts the stored one.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class AdminLogInTests
    {
        // The client's side of IAdminClientService, with only the operations the test calls.
        [ServiceContract(Name = "IAdminClientService", CallbackContract = typeof(IAdminCallbacks))]
        public interface IAdminClient
        {
            [OperationContract]
            WcfAdminConnectionInfo AdminConnect(string id, string softwareVersion);

            [OperationContract]
            AuthenticationResult AdminLogIn(string userName, string password, string newPassword);
        }

        public interface IAdminCallbacks
        {
            [OperationContract]
            void OnEventLogsUpdated(WcfEventLog[] updates);
        }

        [CallbackBehavior(UseSynchronizationContext = false)]
        public class AdminCallbacks : IAdminCallbacks
        {
            public void OnEventLogsUpdated(WcfEventLog[] updates)
            {
            }
        }

        [Fact]
        public void AdminLogInRefusesAWrongPasswordAndAcceptsTheStoredOne()
        {
            var preferences = StandInDatabase.Preferences("AdminLogIn");
            var mediator = StandInDatabase.StartMediator(preferences);
            Assert.True(mediator.Initialized);
            SystemService.mMediator = mediator;
            // Outside the ambient transaction Mono's WCF leaves on the thread of an earlier test's host or client call.
            using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            using (var conn = DalFactory.GetDbConnection(mediator.DbConnectionString))
            {
                conn.Open();
                // The service parameters with their defaults (authentication mode ToolSystem), which the service reads at
                // each log-in; the database tool that stores them (Service_Config) cannot run here.
                new ServiceParametersDb(conn).ValidateServiceParameters();
                var employee = new WcfEmployee { FirstName = "Ada", LastName = "Admin", DisplayName = "Ada Admin", UserName = "ada", HomeLocationId = 1 };
                new EmployeeDb(conn, true).Add(employee);
                var salt = SaltedHasher.GetSalt();
                new EmployeeAccessDb(conn).Add(new WcfEmployeeAccess { EmployeeId = employee.Id, PwSalt = salt, PwHash = SaltedHasher.GetHash("Secret#1", salt) });
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"net.tcp://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/ToolControlService";
            listener.Stop();
            var binding = ServiceOnStandIn.Binding();
            var host = new ServiceHost(typeof(SystemService));
            host.AddServiceEndpoint(typeof(ToolControlSystem.Interfaces.IAdminClientService), binding, address);
            host.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on this thread (see ServiceOnStandIn).
            System.Transactions.Transaction.Current = null;
            try
            {
                var factory = ServiceOnStandIn.Opened(new DuplexChannelFactory<IAdminClient>(new InstanceContext(new AdminCallbacks()), binding, address));
                var admin = factory.CreateChannel();

                var info = admin.AdminConnect("test-admin", "9.18.1.0403");
                Assert.Equal(preferences.DatabaseName, info.DbInfo.Database);
                Assert.Equal(AuthenticationResult.UnknownError, admin.AdminLogIn("ada", "wrong password", null));
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                factory.Abort();
            }
            finally
            {
                ServiceOnStandIn.Retire(host);
                mediator.Dispose();
                // Mono's WCF leaves an ambient transaction on the thread (host and client opens); xunit's next test on
                // this thread would write into it and never commit.
                System.Transactions.Transaction.Current = null;
            }
        }
    }
}
