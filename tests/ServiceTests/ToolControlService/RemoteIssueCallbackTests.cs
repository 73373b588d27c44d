/*
 * Hosts a one-operation NetTcp service whose Register call builds a device channel manager on a
 * fresh SQLite service database, then has a duplex client register with a callback object. The
 * test writes one pending issued-tool update into PendingUpdates and calls AddCallback on the
 * manager that Register made, expecting the update to reach the client's OnIssuedToolChangeUpdate.
 * Registration's static fields carry the connection string into the service instance and the
 * manager back out, so the connection string is set before the host opens.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using Database;
using Database.Update;
using ToolControlService.CallbackManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// A tool issued to a location from another client, queued as ToolsInProcessServiceUpdater
    /// queues it, reaches the device's channel (registered over NetTcp as
    /// Mediator.RegisterDeviceChannel registers it) through DeviceCallbackRetriever. The queue is
    /// a SQLite database made by DbUpdater.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class RemoteIssueCallbackTests
    {
        /// <summary>
        /// The device's location: it is given both to the channel manager and to the queued update.
        /// </summary>
        private const int DeviceLocationId = 5;

        /// <summary>
        /// Both contracts carry the name "Device", so the client's Register matches this endpoint's
        /// operation; the service side declares the full IDeviceServiceCallback.
        /// </summary>
        [ServiceContract(Name = "Device", CallbackContract = typeof(IDeviceServiceCallback))]
        public interface IDeviceRegistration
        {
            [OperationContract]
            void Register();
        }

        // The device's side of the same contract, with only the callback the test expects.
        [ServiceContract(Name = "Device", CallbackContract = typeof(IIssuedToolCallback))]
        public interface IDeviceRegistrationClient
        {
            [OperationContract]
            void Register();
        }

        /// <summary>
        /// Holds only the operation the test expects; its name and parameters follow the service's
        /// callback.
        /// </summary>
        public interface IIssuedToolCallback
        {
            [OperationContract]
            void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId);
        }

        public class Registration : IDeviceRegistration
        {
            /// <summary>
            /// Static because WCF creates Registration instances itself; the test sets this before
            /// Register runs and reads Channel after it returns.
            /// </summary>
            public static DbConnectionStringBuilder ConnectionString;
            public static ChannelManagerDevice Channel;

            public void Register() => Channel = ChannelManagerFactory.CreateDeviceChannelManager(new DeviceChannelList(), ConnectionString,
                new WcfDevice { SerialNumber = "Z9AAV001" }, new WcfLocation(LocationTypes.KeylessEntry) { Id = DeviceLocationId }, null, new ServicePreferences());
        }

        /// <summary>
        /// Without a synchronization context the callback runs on a WCF thread, while the test
        /// thread blocks in Wait.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        public class DeviceClient : IIssuedToolCallback
        {
            /// <summary>
            /// TrySetResult keeps a repeated callback from throwing; only the first call's values
            /// count.
            /// </summary>
            public readonly TaskCompletionSource<(int, int?, int?)> Received = new TaskCompletionSource<(int, int?, int?)>();

            public void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId)
                => Received.TrySetResult((toolId, employeeId, locationId));
        }

        [Fact]
        public void QueuedRemoteIssueReachesTheDevice()
        {
            // Restored in finally, so the SQLite engine does not carry over to other tests in the
            // collection.
            var engine = DalFactory.SQLEngine;
            var path = Path.Combine(ProgramDataFixture.Folder, "remote-" + Guid.NewGuid().ToString("N") + ".db");
            // Binding port 0 lets the OS pick a free port, which is released again for the host to
            // take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"net.tcp://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/device";
            listener.Stop();
            var binding = ServiceOnStandIn.Binding();
            var host = new ServiceHost(typeof(Registration));
            host.AddServiceEndpoint(typeof(IDeviceRegistration), binding, address);
            try
            {
                var connectionString = ProgramDataFixture.SqliteServiceDatabase(path);
                Registration.ConnectionString = connectionString;

                host.Open();
                var device = new DeviceClient();
                // Register is request-reply, so Registration.Channel is set once this call
                // returns.
                new DuplexChannelFactory<IDeviceRegistrationClient>(new InstanceContext(device), binding, address).CreateChannel().Register();

                using (var conn = DalFactory.GetDbConnection(connectionString))
                {
                    conn.Open();
                    // Tool 31 issued to location 12 by employee 3, for the device holding it.
                    new PendingUpdateDb(conn).Add(new List<WcfPendingUpdate>
                    {
                        new WcfPendingUpdate(PendingUpdateTypes.IssuedWithLocationIdUpdated, 31, DeviceLocationId, DateTime.UtcNow, 12, 3)
                    }, "PendingUpdates");
                }
                // Registration.Channel exists only after Register, and the update is written only
                // after that.
                Registration.Channel.AddCallback(null);

                Assert.True(device.Received.Task.Wait(TimeSpan.FromSeconds(30)));
                // Worked example: the update (tool 31, location 12, employee 3) arrives as toolId
                // 31, employeeId null and locationId 12.
                Assert.Equal((31, (int?)null, (int?)12), device.Received.Task.Result);
            }
            finally
            {
                // The host is kept open, not closed.
                ServiceOnStandIn.Retire(host);
                DalFactory.SQLEngine = engine;
                // Releases pooled SQLite connections that still hold the file, so the delete can
                // succeed.
                SQLiteConnection.ClearAllPools();
                File.Delete(path);
            }
        }
    }
}
