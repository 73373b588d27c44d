/*
 * Checks a battery control status for serial numbers shared by more than one battery that reports
 * as present. It returns one error per battery that has a duplicate, and when any error is found
 * it also fills details with a multi-line log text.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlHardware.Batteries;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.BatteryStatus
{
	public static class BatteryControlStatusValidator
	{
		public static List<ValidationError> Validate(this BatteryControlStatus status, out string details)
		{
			List<ValidationError> errors = new List<ValidationError>();
			// Ignore duplicate serial numbers if both battery slots do not report a battery in them.
			List<BatteryDisplay> presentBatteries = status.ValidBatteryStatuses.Where(b => b.BatteryState.IsBatteryPresent()).ToList();
			foreach (BatteryDisplay battery in presentBatteries)
			{
				// A conflict is any other present battery with the same serial in a different slot
				// or with a different UPS flag. Slot 1 and UPS slot 1 sharing a serial therefore
				// each get their own error, each naming the other's slot.
				BatteryDisplay conflictOwner = presentBatteries.FirstOrDefault(cb => (cb.Slot != battery.Slot || cb.UpsSlot != battery.UpsSlot) && cb.SerialNumber == battery.SerialNumber);
				if (conflictOwner != null)
				{
					string conflictMessage = string.Empty;
					if (battery.UpsSlot)
					{
						conflictMessage += string.Format("Item is UPS {0};", battery.Slot);
					}
					if (conflictOwner.UpsSlot)
					{
						conflictMessage += string.Format("Conflict owner is UPS {0};", conflictOwner.Slot);
					}
					errors.Add(new ValidationError(battery.Slot, FieldTypes.BatterySerialNumber, conflictOwner.Slot, battery.SerialNumber, conflictMessage));
				}
			}
			details = null;
			if (errors.Count > 0)
			{
				details = "INVALID BATTERY STATUS:" + System.Environment.NewLine + status.LogInfo() + System.Environment.NewLine + string.Join(System.Environment.NewLine, errors.Select(e => e.LogInfo()));
			}
			return errors;
		}
	}
}
