/*
 * Builds WCF client factories and channels for the device, admin and file-stream services. When
 * the connection parameters request HTTPS it uses a NetHttpBinding, and otherwise a NetTcpBinding.
 * Each public method takes a binding and endpoint pair from a private builder and constructs the
 * factory. It then passes the factory to the subclass's LoadChannelCertificateCredentials before
 * returning the factory or a channel created from it. Abstract members let each subclass decide
 * whether NetTcp, client certificates and reliable sessions are used, and supply the endpoint
 * address.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    public abstract class AbstractServiceConnector : IDeviceServiceConnector
    {
        /// <summary>
        /// Called on every factory built here, right after construction and before CreateChannel,
        /// so credentials are in place before any channel exists.
        /// </summary>
        protected abstract void LoadChannelCertificateCredentials(ChannelFactory channelFactory);
        /// <summary>
        /// When false, every non-HTTPS request throws NotSupportedException. The throw comes from
        /// GetNetTcpServiceChannelInfo or from the early check in MakeStreamChannelFactory.
        /// </summary>
        protected abstract bool SupportsNetTcp { get; }
        /// <summary>
        /// Selects certificate or no client credential on each binding built here, for
        /// message-level TCP security as well as transport-level security.
        /// </summary>
        protected abstract bool SupportsClientCertificate { get; }
        /// <summary>
        /// Read only by the NetTcp service binding, the general NetHttp binding and the admin
        /// binding; the two streaming bindings leave reliable sessions unset.
        /// </summary>
        protected abstract bool SupportsReliableSession { get; }
        /// <summary>
        /// isStreaming is true only on the two stream paths; portOverride is passed only by the
        /// NetTcp stream path.
        /// </summary>
        protected abstract EndpointAddress GetEndpointAddress(ServiceConnectionParameters serviceConnectionParams, bool isStreaming, int? portOverride = null);

        /// <summary>
        /// Returns the factory itself rather than a channel. Service callbacks are dispatched to
        /// callbackHandler through the InstanceContext wrapping it.
        /// </summary>
        public DuplexChannelFactory<IDeviceService> MakeDeviceChannelFactory(ServiceConnectionParameters serviceConnectionParams, IDeviceServiceCallback callbackHandler)
        {
            Binding binding;
            EndpointAddress epAddr;

            // HTTPS takes the general NetHttp binding with isStreaming false; any other request
            // goes through NetTcp, which throws when SupportsNetTcp is false.
            if (serviceConnectionParams.UseHttps)
                (binding, epAddr) = CreateNetHttpServiceChannelInfo(serviceConnectionParams, false);
            else
                (binding, epAddr) = GetNetTcpServiceChannelInfo(serviceConnectionParams);

            var cf = new DuplexChannelFactory<IDeviceService>(new InstanceContext(callbackHandler), binding, epAddr);
            LoadChannelCertificateCredentials(cf);
            return cf;
        }

        public IAdminClientService MakeAdminProxyConnection(ServiceConnectionParameters serviceConnectionParams, IAdminClientServiceCallback callbackHandler)
        {
            Binding binding;
            EndpointAddress epAddr;

            // On HTTPS the admin service gets its own binding with every size quota raised to
            // int.MaxValue, while its NetTcp path shares the device binding.
            if (serviceConnectionParams.UseHttps)
                (binding, epAddr) = CreateNetHttpAdminServiceChannelInfo(serviceConnectionParams);
            else
                (binding, epAddr) = GetNetTcpServiceChannelInfo(serviceConnectionParams);

            var cf = new DuplexChannelFactory<IAdminClientService>(new InstanceContext(callbackHandler), binding, epAddr);
            LoadChannelCertificateCredentials(cf);
            // Only the channel is returned, so the factory is reachable afterwards only through
            // that channel.
            return cf.CreateChannel();
        }

        public IFileStreamService MakeStreamProxyConnection(ServiceConnectionParameters serviceConnectionParams, int netTcpStreamingPort)
        {
            return MakeStreamChannelFactory(serviceConnectionParams, netTcpStreamingPort).CreateChannel();
        }

        public ChannelFactory<IFileStreamService> MakeStreamChannelFactory(ServiceConnectionParameters serviceConnectionParams, int netTcpStreamingPort)
        {
            // Checked here because CreateNetTcpStreamServiceChannelInfo has no SupportsNetTcp
            // check of its own.
            if (!serviceConnectionParams.UseHttps && (!SupportsNetTcp)) throw new NotSupportedException("NetTcp not supported for this implementation yet");

            Binding binding;
            EndpointAddress epAddr;

            // netTcpStreamingPort is used only on the NetTcp path; HTTPS streaming asks
            // GetEndpointAddress for a streaming address with no port override.
            if (serviceConnectionParams.UseHttps)
                (binding, epAddr) = CreateNetHttpStreamServiceChannelInfo(serviceConnectionParams);
            else
                (binding, epAddr) = CreateNetTcpStreamServiceChannelInfo(serviceConnectionParams, netTcpStreamingPort);

            // A plain factory rather than a duplex one, because the stream contract is built
            // without a callback instance.
            var cf = new ChannelFactory<IFileStreamService>(binding, epAddr);
            LoadChannelCertificateCredentials(cf);
            return cf;
        }

        private (Binding binding, EndpointAddress endpointAddress) GetNetTcpServiceChannelInfo(ServiceConnectionParameters serviceConnectionParams)
        {
            if (!SupportsNetTcp) throw new NotSupportedException("NetTcp not supported for this implementation yet");

            // Message-level security with an ordered reliable session. The received-message limit
            // 4194303 is 4 × 1048576 − 1, one byte under 4 MiB, and strings are capped at 1048576
            // characters.
            var netTcpBinding = new NetTcpBinding
            {
                Security =
                {
                    Mode = SecurityMode.Message,
                    Message = {ClientCredentialType = SupportsClientCertificate ? MessageCredentialType.Certificate : MessageCredentialType.None}
                },
                MaxReceivedMessageSize = 4194303,
                ReaderQuotas = new XmlDictionaryReaderQuotas { MaxStringContentLength = 1048576 },
                ReliableSession =
                {
                    Enabled = SupportsReliableSession, InactivityTimeout = new TimeSpan(0, 1, 0), Ordered = true
                },
                CloseTimeout = TimeSpan.FromSeconds(3.0),
            };

            return (netTcpBinding, GetEndpointAddress(serviceConnectionParams, false));
        }

        private (Binding binding, EndpointAddress endpointAddress) CreateNetHttpServiceChannelInfo(ServiceConnectionParameters serviceConnectionParams, bool isStreaming)
        {
            // Same size limits, session settings and close timeout as the NetTcp binding, but
            // secured at the transport level. isStreaming only changes the address, not the
            // binding.
            var httpBinding = new NetHttpBinding
            {
                Security = { Mode = BasicHttpSecurityMode.Transport, Transport = {ClientCredentialType = SupportsClientCertificate ? HttpClientCredentialType.Certificate : HttpClientCredentialType.None } },
                MaxReceivedMessageSize = 4194303,
                ReaderQuotas = new XmlDictionaryReaderQuotas { MaxStringContentLength = 1048576 },
                ReliableSession =
                {
                    Enabled = SupportsReliableSession, InactivityTimeout = new TimeSpan(0, 1, 0), Ordered = true
                },
                CloseTimeout = TimeSpan.FromSeconds(3.0),
            };

            return (httpBinding, GetEndpointAddress(serviceConnectionParams, isStreaming));
        }

        private (Binding binding, EndpointAddress endpointAddress) CreateNetHttpAdminServiceChannelInfo(ServiceConnectionParameters serviceConnectionParams)
        {
            // Every reader quota and buffer is set to int.MaxValue, so admin messages are bounded
            // only by that limit. The reliable session here leaves Ordered and CloseTimeout at
            // their defaults.
            var httpBinding = new NetHttpBinding
            {
                Security = { Mode = BasicHttpSecurityMode.Transport, Transport = {ClientCredentialType = SupportsClientCertificate ? HttpClientCredentialType.Certificate : HttpClientCredentialType.None } },
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas =
                {
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                },
                MaxBufferPoolSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReliableSession =
                {
                    Enabled = SupportsReliableSession, InactivityTimeout = new TimeSpan(0, 1, 0)
                }
            };

            return (httpBinding, GetEndpointAddress(serviceConnectionParams, false));
        }

        private (Binding binding, EndpointAddress endpointAddress) CreateNetHttpStreamServiceChannelInfo(ServiceConnectionParameters serviceConnectionParams)
        {
            // Streamed transfer with text encoding and messages up to int.MaxValue bytes. The
            // five-minute send and receive timeouts leave room for long transfers, and no reliable
            // session is configured.
            var httpBinding = new NetHttpBinding
            {
                Security = { Mode = BasicHttpSecurityMode.Transport, Transport = {ClientCredentialType = SupportsClientCertificate ? HttpClientCredentialType.Certificate : HttpClientCredentialType.None } },
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = int.MaxValue,
                MessageEncoding = NetHttpMessageEncoding.Text,
                ReaderQuotas = new XmlDictionaryReaderQuotas { MaxStringContentLength = 1048576 },
                ReceiveTimeout = TimeSpan.FromMinutes(5),
                SendTimeout = TimeSpan.FromMinutes(5),
            };

            return (httpBinding, GetEndpointAddress(serviceConnectionParams, true));
        }

        private (Binding binding, EndpointAddress endpointAddress) CreateNetTcpStreamServiceChannelInfo(ServiceConnectionParameters serviceConnectionParams, int netTcpStreamingPort)
        {
            // Streamed, with messages up to int.MaxValue bytes, five-minute send and receive
            // timeouts and a three-second close.
            var tcpBinding = new NetTcpBinding
            {
                Security = { Mode = SecurityMode.None, Transport = { ClientCredentialType = SupportsClientCertificate ? TcpClientCredentialType.Certificate : TcpClientCredentialType.None } },
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.FromMinutes(5),
                SendTimeout = TimeSpan.FromMinutes(5),
                CloseTimeout = TimeSpan.FromSeconds(3.0),
            };

            // This call is the only place the caller's streaming port reaches an endpoint address.
            return (tcpBinding, GetEndpointAddress(serviceConnectionParams, isStreaming: true, portOverride: netTcpStreamingPort));
        }
    }
}
