using System;
using GuiShared.ServiceInterface;

namespace GuiShared.Device.NewDeviceSetup
{
    /// <summary>
    /// Platform overlays that new device setup opens: the service join and the network setup menu.
    /// </summary>
    public interface INewDeviceSetupPlatformBuilder
    {
        void JoinServiceProcess(JoinServiceInfo joinInfo, Action<object> callback);
        void NetworkSetupMenu(string title, Action finishedCallback);
    }
}
