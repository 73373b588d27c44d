using System.ServiceModel;
using ToolControlSystem.Interfaces;

namespace ServiceTests
{
    /// <summary>
    /// An admin channel for calls the service refuses. Mono's duplex client reads no fault (the fault's action is no reply
    /// it correlates, so the call times out); a plain channel of the same contract reads it. It must not be sent
    /// callbacks (a logged-in admin is sent them: close it before an update).
    /// </summary>
    internal static class AdminRefusals
    {
        public static ChannelFactory<IAdminClientService> Open(ServiceOnStandIn service) =>
            ServiceOnStandIn.Opened(new ChannelFactory<IAdminClientService>(ServiceOnStandIn.Binding(), service.Address));
    }
}
