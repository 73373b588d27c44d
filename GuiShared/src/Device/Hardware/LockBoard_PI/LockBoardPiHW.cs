/*
 * Represents the lock board as a hardware command executor that also hosts drawer-state,
 * lock-status and battery-status providers, each built through the base class's message-handler
 * factory. A battery status update handler is attached to the battery provider. That handler is
 * detached in Dispose before the base class is disposed.
 */
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.DrawerState;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.Device.Hardware.LockStatus;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.LockBoard_PI
{
    public class LockBoardPiHW : AbstractHardwareCommandExecutor
    {
        // must retry in case of tool going to sleep/waking up.
        private const int COMMAND_RETRY_ATTEMPTS = 1;

        private readonly BatteryStatusUpdateHandler mUpdateHandler;

        public DrawerStateChangeEventProvider DrawerStateChangeEventProvider { get; }
        public LockStatusProvider LockStatusProvider { get; }
        public BatteryStatusProvider BatteryStatusProvider { get; }

        public LockBoardPiHW(IHardwareInterface hwInterface, BatteryControlConfig batteryConfig)
            : base(hwInterface, "Lock board PI", COMMAND_RETRY_ATTEMPTS)
        {
            DrawerStateChangeEventProvider = CreateMessageHandler(() => new DrawerStateChangeEventProvider());
            LockStatusProvider = CreateMessageHandler(() => new LockStatusProvider());
            BatteryStatusProvider = CreateMessageHandler(() => new BatteryStatusProvider(this, batteryConfig, false));
            // Must come after BatteryStatusProvider is assigned, because the handler subscribes to
            // the provider in its constructor.
            mUpdateHandler = new BatteryStatusUpdateHandler(BatteryStatusProvider);
        }

        public override void Dispose()
        {
            // Unsubscribes from the battery provider before the base disposal runs.
            mUpdateHandler.Dispose();
            base.Dispose();
        }
    }
}
