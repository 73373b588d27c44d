using System.Collections.Generic;
using LocationId = System.Int32;
using ParentId = System.Int32;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	/// <summary>
	/// Builds event-log entries for a device's software, tolerance and hardware details.
	/// </summary>
	public static class DeviceChangeLogger
	{
		/// <summary>
		/// Determines logs associated with a new, updated or deleted WcfDevice. Logs the change only if selected properties have changed.
		/// </summary>
		/// <param name="update"> The new WcfDevice.</param>
		/// <param name="old"> The old WcfDevice that coresponds to the new one.</param>
		/// <param name="info">Information about when and who initated the change.</param>
		/// <returns> Returns a list of WcfEventLogs associated with the new WcfDevice</returns>
		public static List<WcfEventLog> LogChanges(this WcfDevice update, WcfDevice old, LogInfo info, ParentId parentLocationId)
		{
			List<WcfEventLog> changeLogs = new List<WcfEventLog>();

			if (old == null)
			{
				changeLogs.Add(LocationLogBuilder.DeviceAdded(info.LogTime, info.EmployeeId, update.InventoryLocationId, update.SerialNumber, parentLocationId));
				// Comparing against a blank device makes every set property of a new device log as
				// a change after the added entry.
				old = new WcfDevice();
			}

			// Device software version changed
			if (update.SoftwareVersion != old.SoftwareVersion)
				changeLogs.Add(LocationLogBuilder.DeviceSoftwareVersionChanged(info.LogTime, update.InventoryLocationId, old.SoftwareVersion, update.SoftwareVersion, parentLocationId));
			if (update.DetectionTolerance != old.DetectionTolerance)
				changeLogs.Add(DeviceLogBuilder.DefaultToleranceChanged(info.LogTime, info.EmployeeId, update.InventoryLocationId, parentLocationId, old.DetectionTolerance.ToString(), update.DetectionTolerance.ToString()));

			// A null in the update means the value was not reported, so it never logs a change to
			// null.
			if (update.PcInfo != null && update.PcInfo != old.PcInfo)
				changeLogs.Add(DeviceLogBuilder.PcInfoChanged(info.LogTime, update.InventoryLocationId, parentLocationId, old.PcInfo, update.PcInfo));
			if (update.OsVersion != null && update.OsVersion != old.OsVersion)
				changeLogs.Add(DeviceLogBuilder.OsVersionChanged(info.LogTime, update.InventoryLocationId, parentLocationId, old.OsVersion, update.OsVersion));
			if (update.HwInfo != null && update.HwInfo != old.HwInfo)
				changeLogs.Add(DeviceLogBuilder.HwInfoChanged(info.LogTime, update.InventoryLocationId, parentLocationId, old.HwInfo, update.HwInfo));

			return changeLogs;
		}
	}
}
