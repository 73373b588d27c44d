/*
 * Turns a battery control status into a database update for the device battery-status location. It
 * fires no events, and an update to the service is not supported.
 */
using System.Linq;
using Common;
using Common.EventAggregator;
using Database.UpdateManagers;
using GuiShared.GuiUpdaters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.Device.Hardware.BatteryStatus
{
	public class BatteryStatusDeviceUpdater : AbstractGuiUpdater
	{
		private readonly BatteryControlStatus mStatus;
		private readonly EventLogInfo mEventInfo;

		public override ConditionLocations ConditionLocation { get; } = ConditionLocations.DevicesBatteryStatus;

		public BatteryStatusDeviceUpdater(BatteryControlStatus status, EventLogInfo eventInfo)
		{
			mStatus = status;
			mEventInfo = eventInfo;
		}

		protected override void FireEvents(IEventAggregator eventAggregator)
		{
		}

		protected override IDbUpdateManager GetUpdater()
		{
			// The list is new, but its elements are the status's own battery objects, so setting
			// LocationId also changes them in mStatus.
			var updatedBatteries = mStatus.BatteryStatuses.Cast<WcfBattery>().ToList();
			foreach(WcfBattery battery in updatedBatteries)
			{
				battery.LocationId = mEventInfo.DeviceLocationId;
			}
			// Every battery is given the event's device location before the list is handed to the
			// updater.
			return new BatteryUpdater(updatedBatteries, mEventInfo);
		}

		protected override void InternalUpdateToService(IDisplayManagerBase info)
		{
			throw new System.NotSupportedException();
		}
	}
}
