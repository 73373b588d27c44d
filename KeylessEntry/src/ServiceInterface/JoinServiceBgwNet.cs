/*
 * Joins a device to the service through the shared join base, which gets all constructor arguments
 * unchanged. The overrides supply the HTTPS-only connector and return null for both the kit
 * handler and the time syncer.
 */
using GuiShared;
using GuiShared.ServiceInterface;

namespace KeylessEntry.ServiceInterface
{
    internal class JoinServiceBgwNet : AbstractJoinServiceBGW
    {
        public JoinServiceBgwNet(IDeviceInfoBase info, string deviceSerialNumber, JoinServiceInfo joinInfo, bool restartRequired)
            : base(info, deviceSerialNumber, joinInfo, restartRequired)
        {
        }

        protected override IJoinServiceKitHandler CreateKitHandler()
        {
            return null;
        }

        protected override IDeviceServiceConnector CreateServiceConnector()
        {
            // A new connector is created on each call of this factory.
            return new ServiceConnectorNet();
        }

        protected override IServiceTimeSyncer CreateTimeSyncer()
        {
            return null;
        }
    }
}
