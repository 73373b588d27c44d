using System.ServiceModel;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Builds the channel factories a device uses to reach the service: the duplex device channel
    /// and the file stream channel.
    /// </summary>
    public interface IDeviceServiceConnector
    {
        DuplexChannelFactory<IDeviceService> MakeDeviceChannelFactory(ServiceConnectionParameters serviceConnectionParams, IDeviceServiceCallback callbackHandler);
        ChannelFactory<IFileStreamService> MakeStreamChannelFactory(ServiceConnectionParameters serviceConnectionParams, int netTcpStreamingPort);
    }
}
