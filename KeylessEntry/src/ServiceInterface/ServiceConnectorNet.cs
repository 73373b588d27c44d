/*
 * Service connector limited to HTTPS endpoints: it reports NetTcp, client certificates and
 * reliable sessions as unsupported and loads no channel certificate credentials.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GuiShared.ServiceInterface;
using ToolControlSystem.Wcf;

namespace KeylessEntry.ServiceInterface
{
    internal class ServiceConnectorNet : AbstractServiceConnector
    {
        protected override bool SupportsNetTcp => false;

        protected override System.ServiceModel.EndpointAddress GetEndpointAddress(ServiceConnectionParameters serviceConnectionParams, bool isStreaming, int? portOverride = null)
        {
            // The endpoint comes only from the parameters' URI, and portOverride is not used. When
            // UseHttps is false no endpoint can be built, so the call throws NotSupportedException
            // instead of returning one.
            if (serviceConnectionParams.UseHttps)
            {
                var uri = serviceConnectionParams.GetUri(isStreaming, true);
                return new System.ServiceModel.EndpointAddress(uri);
            }
            else
            {
                throw new NotSupportedException("NetTcp not currently supported");
            }
        }

        protected override bool SupportsClientCertificate => false;

        protected override bool SupportsReliableSession => false;

        protected override void LoadChannelCertificateCredentials(System.ServiceModel.ChannelFactory channelFactory)
        {
            // NOT supported
        }
    }
}
