using System.Linq;
using ToolControlHardware.Batteries;
using ToolControlSystem.Enums;

namespace GuiShared.Device.Hardware.BatteryStatus
{
	public static class BatteryShutdownConstants
	{
		public enum ExternalBatteryLevels
		{
			Warning = 2100,
			CriticalWarning = 1500,
			Shutdown = 1200,
			CriticalShutdown = 800,
		}

		public enum UPSBatteryPercentageLevels
		{
			StatusLow = 75,
			StatusCritical = 50,
			Shutdown = 40,
			CriticalShutdown = 25,
		}

		public enum DoubleUpsTimeThresholds
		{
			StatusLow = 75,
			StatusCritical = 45,
			Shutdown = 15,
			CriticalShutdown = 8,
		}

		/// <summary>
		/// Shuts down when we're less than the critical threshold and in need of a charge based on
		/// the total system's power needs. The "IsRecoverableChargeError" differentiates battery errors
		/// which will go away by cycling a command or two against the battery from actual charge need errors.
		/// </summary>
		/// <returns>NULL or a tuple (ShutdownNeeded, IsCriticalShutdown)</returns>
		public static (bool ShutdownNeeded, bool IsCriticalShutdown)? ShutdownCheck(this BatteryControlStatus status)
		{
			// With AC present there is never a shutdown. null means shutdown logic does not apply
			// at all, because there is no external charge and every battery is a UPS slot at level
			// 0.
			if (status.AC_Present)
			{
				return (false, false);
			}
			else if (status.BatteryStatuses.All(bs => bs.UpsSlot && bs.ChargeLevel == 0)
				&& status.ExternalBatteryChargeMax == 0)
			{
				// no batteries, don't apply shutdown logic
				return null;
			}
			(bool ShutdownNeeded, bool IsCriticalShutdown) upsBatteryResult = status.UpsBatteryShutdownCheck();
			// While a UPS charge error can clear by discharging, only the UPS result counts.
			// Otherwise the external result wins whenever external batteries exist.
			if (status.CanClearUpsChargeErrorByDischarging())
			{
				return upsBatteryResult;
			}
			return status.ExternalBatteryShutdownCheck()
				?? upsBatteryResult;
		}

		internal static (bool ShutdownNeeded, bool IsCriticalShutdown)? ExternalBatteryShutdownCheck(this BatteryControlStatus status)
		{
			if (!status.HasExternalBatteries)
			{
				return null;
			}
			else if (status.ExternalBatteryChargeMax < (int)ExternalBatteryLevels.CriticalShutdown)
			{
				return (true, true);
			}
			// Differentiate battery errors which will go away by cycling a command or two against the battery
			// from actual charge need errors.
			else if (status.ExternalBatteryHasRecoverableChargeError)
			{
				return (false, false);
			}
			return (status.ExternalBatteryChargeMax < (int)ExternalBatteryLevels.Shutdown, false);
		}

		internal static (bool ShutdownNeeded, bool IsCriticalShutdown) UpsBatteryShutdownCheck(this BatteryControlStatus status)
		{
			if (!status.HasUps)
			{
				return (false, false);
			}
			bool isDoubleUps = status.Config == BatteryControlConfig.DoubleUPS;
			// For DoubleUPS the value is minutes remaining, compared with the time thresholds,
			// despite the variable name. Otherwise it is the usable percentage of the UPS battery.
			int remainingPowerpercent = isDoubleUps ? BatteryStatusMonitor.CalculateRemainingUpsBatteryPowerMinutes(status) : status.UPS_Battery.UsableChargePercentage;
			int criticalThreshold = isDoubleUps ? (int)DoubleUpsTimeThresholds.CriticalShutdown : (int)UPSBatteryPercentageLevels.CriticalShutdown;
			if (remainingPowerpercent < criticalThreshold)
			{
				return (true, true);
			}
			else if (status.CanClearUpsChargeErrorByDischarging())
			{
				return (false, false);
			}
			else
			{
				int shutdownThreshold = isDoubleUps ? (int)DoubleUpsTimeThresholds.Shutdown : (int)UPSBatteryPercentageLevels.Shutdown;
				return (remainingPowerpercent < shutdownThreshold, false);
			}
		}
	}
}
