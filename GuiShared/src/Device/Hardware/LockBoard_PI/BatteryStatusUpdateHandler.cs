/*
 * Ties its Update method to the provider's BatteryStatusUpdated event for the handler's lifetime.
 * It subscribes on construction and unsubscribes only when disposed.
 */
using GuiShared.Device.Hardware.BatteryStatus;

namespace GuiShared.Device.Hardware.LockBoard_PI
{
    public class BatteryStatusUpdateHandler : System.IDisposable
    {
        private readonly IBatteryStatusProvider mProvider;

        public BatteryStatusUpdateHandler(IBatteryStatusProvider provider)
        {
            mProvider = provider;
            mProvider.BatteryStatusUpdated += Update;
        }

        public void Dispose()
        {
            mProvider.BatteryStatusUpdated -= Update;
        }

        public void Update(BatteryControlStatus newStatus)
        {
        }
    }
}
