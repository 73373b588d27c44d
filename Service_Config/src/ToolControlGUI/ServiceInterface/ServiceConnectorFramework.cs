using System.ServiceModel;
using GuiShared.ServiceInterface;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Service connector for the .NET Framework admin tools: NetTcp with reliable session, or
    /// HTTPS. No client certificate is loaded.
    /// </summary>
    public class ServiceConnectorFramework : AbstractServiceConnector
    {
        protected override bool SupportsNetTcp => true;

        protected override bool SupportsClientCertificate => false;

        protected override bool SupportsReliableSession => true;

        protected override EndpointAddress GetEndpointAddress(ServiceConnectionParameters serviceConnectionParams, bool isStreaming, int? portOverride = null)
        {
            return new EndpointAddress(serviceConnectionParams.GetUri(isStreaming, false, portOverride));
        }

        protected override void LoadChannelCertificateCredentials(ChannelFactory channelFactory)
        {
        }
    }
}
