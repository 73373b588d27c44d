using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// An admin channel registered over NetTcp as SystemService.AdminLogIn registers it
    /// (SystemService itself needs the SQL Server database), then a callback sent to all admins.
    /// </summary>
    public class AdminCallbackTests
    {
        [ServiceContract(Name = "Admin", CallbackContract = typeof(IAdminClientServiceCallback))]
        public interface IAdminRegistration
        {
            [OperationContract]
            void Register();
        }

        // The client's side of the same contract, with only the callback the test sends.
        [ServiceContract(Name = "Admin", CallbackContract = typeof(IEventLogsCallback))]
        public interface IAdminRegistrationClient
        {
            [OperationContract]
            void Register();
        }

        public interface IEventLogsCallback
        {
            [OperationContract]
            void OnEventLogsUpdated(WcfEventLog[] updates);
        }

        public class Registration : IAdminRegistration
        {
            public static readonly AdminChannelList Admins = new AdminChannelList();

            // What Mediator.RegisterAdminChannel does.
            public void Register() => ChannelManagerFactory.CreateAdminChannelManager(Admins);
        }

        [CallbackBehavior(UseSynchronizationContext = false)]
        public class AdminClient : IEventLogsCallback
        {
            public readonly TaskCompletionSource<WcfEventLog[]> Received = new TaskCompletionSource<WcfEventLog[]>();

            public void OnEventLogsUpdated(WcfEventLog[] updates) => Received.TrySetResult(updates);
        }

        [Fact]
        public void CallbackReachesARegisteredAdminChannel()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"net.tcp://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/admin";
            listener.Stop();

            var binding = ServiceOnStandIn.Binding();
            var host = new ServiceHost(typeof(Registration));
            host.AddServiceEndpoint(typeof(IAdminRegistration), binding, address);
            host.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on this thread (see ServiceOnStandIn).
            System.Transactions.Transaction.Current = null;
            try
            {
                var admin = new AdminClient();
                var factory = ServiceOnStandIn.Opened(new DuplexChannelFactory<IAdminRegistrationClient>(new InstanceContext(admin), binding, address));
                factory.CreateChannel().Register();

                Registration.Admins.SendCallbacksToAllAdmins(new[] { new EventLogsUpdateCallback(new[] { new WcfEventLog { ID = 42, WorkOrder = "WO-7" } }) });

                Assert.True(admin.Received.Task.Wait(TimeSpan.FromSeconds(30)));
                var log = Assert.Single(admin.Received.Task.Result);
                Assert.Equal(42, log.ID);
                Assert.Equal("WO-7", log.WorkOrder);
                factory.Abort();
            }
            finally
            {
                ServiceOnStandIn.Retire(host);
                // Mono's WCF leaves an ambient transaction on the thread (host and client opens); xunit's next test on
                // this thread would write into it and never commit.
                System.Transactions.Transaction.Current = null;
            }
        }
    }
}
