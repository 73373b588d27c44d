using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using ToolControlService;
using ToolControlSystem.Interfaces;

namespace ServiceTests
{
    /// <summary>
    /// The fixture's SystemService (same Mediator) with IAdminClientService on an endpoint of its own, for admin
    /// clients that take callbacks. Under Mono, a callback of IAdminClientServiceCallback sent through the callback
    /// proxy of 001's IDeviceService endpoint fails ("Object does not match target type": Mono's callback contract of
    /// IDeviceServiceCallback lacks its inherited operations), and the service then aborts that admin's channel.
    /// Mono's duplex client reads no fault either (the reply never correlates; the call times out), so the refusals
    /// are read on a plain channel (Refusals), which must not be sent callbacks.
    /// </summary>
    internal sealed class AdminEndpoint : IDisposable
    {
        public readonly string Address;
        private readonly ServiceHost mHost;

        public AdminEndpoint()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            mHost = new ServiceHost(typeof(SystemService));
            mHost.AddServiceEndpoint(typeof(IAdminClientService), ServiceOnStandIn.Binding(), Address);
            mHost.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on this thread (see ServiceOnStandIn).
            System.Transactions.Transaction.Current = null;
        }

        public IAdminClientService Connect(RecordingCallbacks callbacks) =>
            ServiceOnStandIn.Opened(new DuplexChannelFactory<IAdminClientService>(new InstanceContext(callbacks), ServiceOnStandIn.Binding(), Address)).CreateChannel();

        public ChannelFactory<IAdminClientService> Refusals() =>
            ServiceOnStandIn.Opened(new ChannelFactory<IAdminClientService>(ServiceOnStandIn.Binding(), Address));

        public void Dispose() => mHost.Abort();
    }
}
