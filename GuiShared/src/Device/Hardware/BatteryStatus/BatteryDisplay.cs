/*
 * Extends the battery DTO with debounced status fields and display-facing flags. Charging status,
 * safety status, power-not-good, manufacturing date and serial number each go through their own
 * StatusConfirmer, so a report that changes their condition must repeat before the property is
 * written. Presence, the debounced values and the validators then feed the error flags, the state
 * text and the usable-charge values. Whether the battery appears on the user display follows the
 * battery config and the slot/UPS pair.
 */
using System;
using Common;
using ToolControlHardware.Batteries;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.Device.Hardware.BatteryStatus
{
	/// <summary>
	/// Wrapper for battery DTO, provides UI properties for sending to display.
	/// </summary>
	public class BatteryDisplay : WcfBattery, IBattery
	{
		/// <summary>
		/// With 4, a report that changes the condition is written on the fourth consecutive report
		/// with that condition: the change itself plus three matches.
		/// </summary>
		public const int REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS = 4;  // debounce # of over/under message events to get to requested condition

		/// <summary>
		/// Holds back writes through mPropertySetter until the same condition, as computed by
		/// mConditionGetter, has been seen for the required run of consecutive updates. A null
		/// update bypasses the filter.
		/// </summary>
		private class StatusConfirmer<T>
		{
			private bool mUpdateTypeIsInt;
			private readonly Func<T, bool> mConditionGetter;
			private readonly Action<T> mPropertySetter;
			private readonly string mLoggingLabel;
			private bool mPreviousDetectedCondition;
			private readonly int mFilterReloadSteps;
			private int mRemainingConsecutiveConditionMatches;
			private T mPreviousUpdate;

			private string GetLoggingCurrentUpdate(T update)
			{
				if (mUpdateTypeIsInt)
				{
					return $"PREV: {mPreviousUpdate:X}, CURR: {update:X}";
				}
				return $"PREV: {mPreviousUpdate}, CURR: {update}";
			}

			public StatusConfirmer(Func<T, bool> conditionGetter, Action<T> propertySetter, string loggingLabel, int filterConsecutiveReads)
			{
				// Only int and int? values are logged in hex.
				mUpdateTypeIsInt = typeof(T) == typeof(Nullable<int>) || typeof(T) == typeof(int);
				mConditionGetter = conditionGetter;
				mPropertySetter = propertySetter;
				mLoggingLabel = loggingLabel;
				// A filter of 4 reloads to 3 steps. A filter of 0 or 1 gives 0 steps, so every
				// non-null update is written at once.
				if (filterConsecutiveReads > 1)
				{
					mFilterReloadSteps = filterConsecutiveReads - 1;  // No extra weight on feedthrough with filter >= 2.
				}
				else
				{
					mFilterReloadSteps = 0;  // no filtering at setpoint 0 or 1
				}
				mRemainingConsecutiveConditionMatches = mFilterReloadSteps;
			}

			public void RequestUpdate(T update)
			{
				// The condition is computed before the null check, so for a null update
				// mConditionGetter is also called with null.
				bool currentCondition = mConditionGetter(update);
				if (update == null)
				{
					// Updates allow clearing the property.
					mPropertySetter(update);
					// The reload after a null write makes the next non-null values wait out a full
					// run again.
					mRemainingConsecutiveConditionMatches = mFilterReloadSteps;
				}
				else if (currentCondition == mPreviousDetectedCondition)
				{
					// Once the counter reaches 0, further matching updates keep it at 0 and are
					// written on every call.
					if (mRemainingConsecutiveConditionMatches > 0)
					{
						mRemainingConsecutiveConditionMatches--;
						if (mPreviousUpdate != null)  // don't spam log startup default values
						{
							Log.Write(Log.Type.InformativeStepStatus, $"{mLoggingLabel} condition matched, suppressing for another {mRemainingConsecutiveConditionMatches} consecutive matches: {GetLoggingCurrentUpdate(update)}");
						}
					}
				}
				else
				{
					// Example with 3 steps: a first true report after false reloads to 3, and
					// three more true reports count 2, 1, 0, so the value is written on the
					// fourth.
					mRemainingConsecutiveConditionMatches = mFilterReloadSteps;
					if (mPreviousUpdate != null)  // don't spam log startup default values
					{
						Log.Write(Log.Type.InformativeStepStatus, $"{mLoggingLabel} condition change, suppressing until {mRemainingConsecutiveConditionMatches} consecutive matches: {GetLoggingCurrentUpdate(update)}");
					}
				}

				if (mRemainingConsecutiveConditionMatches == 0)
				{
					mPropertySetter(update);
				}

				// The starting condition is false, so at start false-condition updates only need
				// to count down from the reload value. With 3 steps, the third such update is the
				// first one written.
				mPreviousDetectedCondition = currentCondition;
				mPreviousUpdate = update;
			}
		}

		private StatusConfirmer<int?> mChargingStatusConfirmer;
		private StatusConfirmer<int?> mSafetyStatusConfirmer;
		private StatusConfirmer<bool> mPowerFaultStateConfirmer;
		private bool mPowerNotGoodUnfiltered;
		private StatusConfirmer<DateTime> mManufacturingDateConfirmer;
		private StatusConfirmer<string> mSerialNumberConfirmer;

		public BatteryDisplay()  // DTO constructor
		{
		}

		public BatteryDisplay(int slot, bool isUps, BatteryControlConfig systemConfig)  // GUI mock constructor
		{
			Slot = slot;
			UpsSlot = isUps;
			BatteryState = BatteryState.BatteryRemoved;
			ShowInUserDisplay = ShouldShowInUserDisplay(systemConfig);
		}

		private bool ShouldShowInUserDisplay(BatteryControlConfig systemConfig)
		{
			if (UpsSlot)
			{
				// Only UPS slots 1 and 2 can be shown, each gated by its own config check. A
				// non-UPS battery is shown whenever the config has external batteries, whatever
				// its slot.
				return (Slot == 1 && systemConfig.HasUPS()) || (Slot == 2 && systemConfig.HasSecondUpsSlot());
			}
			else
			{
				return systemConfig.HasExternalBatteries();
			}
		}

		public void UpdateShowInUserDisplay(BatteryControlConfig systemConfig)
		{
			ShowInUserDisplay = ShouldShowInUserDisplay(systemConfig);
		}

		public void UpdateChargingStatus(int? value)
		{
			if (mChargingStatusConfirmer == null)
			{
				mChargingStatusConfirmer = new StatusConfirmer<int?>(x => x.HasChargeError(), x => this.ChargingStatus = x, "ChargingStatus", REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS);
			}
			mChargingStatusConfirmer.RequestUpdate(value);
		}

		public void UpdateSafetyStatus(int? value)
		{
			if (mSafetyStatusConfirmer == null)
			{
				mSafetyStatusConfirmer = new StatusConfirmer<int?>(x => x.HasSafetyError(), x => this.SafetyStatus = x, "SafetyStatus", REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS);
			}
			mSafetyStatusConfirmer.RequestUpdate(value);
		}

		public bool UpdatePowerNotGoodState(bool powerNotGoodUnfiltered)
		{
			// The raw flag is kept for CanClearChargeErrorByDischarging, while the filtered one
			// drives the fault state and UsableCharge values.
			mPowerNotGoodUnfiltered = powerNotGoodUnfiltered;
			if (mPowerFaultStateConfirmer == null)
			{
				mPowerFaultStateConfirmer = new StatusConfirmer<bool>(x => x, x => this.PowerNotGoodFiltered = x, "POWER_FAULT", REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS);
			}
			mPowerFaultStateConfirmer.RequestUpdate(powerNotGoodUnfiltered);
			// This only moves the state into a faulted state; when the filtered flag is false, the
			// state is left as it is.
			if (PowerNotGoodFiltered)
			{
				if (BatteryState.IsBatteryPresent())
				{
					BatteryState = BatteryState.BatteryFaulted;
				}
				else
				{
					BatteryState = BatteryState.BatteryFaultedRemoved;
				}
			}
			return PowerNotGoodFiltered;
		}

		[ExcludeFromUpdateTest]
		public bool PowerNotGoodFiltered { get; private set; }

		public void UpdateManufacturingDate(DateTime value)
		{
			// A null result is treated as valid here, matching the confirmer's invalid condition
			// (!= null). A valid date drops the confirmer and is written immediately.
			if (Database.Validators.WcfBatteryValidator.ValidateManufacturingDate(value) == null)
			{
				mManufacturingDateConfirmer = null;
			}
			if (mManufacturingDateConfirmer == null)
			{
				ManufacturingDate = value;
				// A first call with no confirmer also writes directly, even for an invalid date.
				// The fresh confirmer starts with the condition "valid", so a later invalid date
				// counts as a change.
				mManufacturingDateConfirmer = new StatusConfirmer<DateTime>(x => Database.Validators.WcfBatteryValidator.ValidateManufacturingDate(x) != null, x => this.ManufacturingDate = x, "ManufacturingDate", REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS);
			}
			else
			{
				// Only invalid dates reach this point. For example, after a valid date, an invalid
				// one is written only on its fourth consecutive report, and any valid report in
				// between resets the process.
				mManufacturingDateConfirmer.RequestUpdate(value);
			}
		}

		public void UpdateSerialNumber(string value)
		{
			// Same scheme as the manufacturing date: a valid serial is written at once, and an
			// invalid one must repeat four times before it replaces the current one. The
			// duplicate-serial check and HasDataError see only what has been written.
			if (Database.Validators.WcfBatteryValidator.ValidateSerialNumber(value) == null)
			{
				mSerialNumberConfirmer = null;
			}
			if (mSerialNumberConfirmer == null)
			{
				SerialNumber = value;
				mSerialNumberConfirmer = new StatusConfirmer<string>(x => Database.Validators.WcfBatteryValidator.ValidateSerialNumber(x) != null, x => this.SerialNumber = x, "SerialNumber", REQUIRED_CONSECUTIVE_STATUS_FILTER_REPORTS);
			}
			else
			{
				mSerialNumberConfirmer.RequestUpdate(value);
			}
		}

		protected override void OnBatteryStateChanged(BatteryState newState)
		{
			// Clear the error states / remove from details
			if (!newState.IsBatteryPresent())
			{
				// Null takes the confirmers' immediate-write path, so both statuses are cleared
				// without waiting on the filter.
				UpdateChargingStatus(null);
				UpdateSafetyStatus(null);
			}
			base.OnBatteryStateChanged(newState);
		}

		[ExcludeFromUpdateTest]
		public bool BatteryIsPresent => BatteryState.IsBatteryPresent();

		public bool IsStatusUpdatePending()
		{
			// A missing charging or safety status counts as pending only while a battery is
			// present.
			return BatteryState.IsBatteryPresent() && ((ChargingStatus == null) || (SafetyStatus == null));
		}

		public void PendStatusUpdates()
		{
			// These properties are set directly rather than through the confirmers, so the
			// batteries count as pending until both statuses are reported again.
			ChargingStatus = null;
			SafetyStatus = null;
		}

		[ExcludeFromUpdateTest]
		public bool HasChargeError => this.HasChargeError();

		[ExcludeFromUpdateTest]
		public bool HasSafetyError => this.HasSafetyError();

		[ExcludeFromUpdateTest]
		public bool CanClearChargeErrorByDischarging => this.CanClearChargeErrorByDischarging(BatteryState.CanDischarge(mPowerNotGoodUnfiltered));

		[ExcludeFromUpdateTest]
		public bool HasFailedError => this.HasFailedError();

		[ExcludeFromUpdateTest]
		public bool HasDataError
		{
			get
			{
				return BatteryState.IsBatteryPresent() && (Database.Validators.WcfBatteryValidator.Validate(this).Count > 0);
			}
		}

		[ExcludeFromUpdateTest]
		public bool HasError => HasChargeError || HasSafetyError || HasDataError;

		[ExcludeFromUpdateTest]
		public string BatteryStateDisplay
		{
			get
			{
				// The first matching error wins, in the order failed, charge, data, safety, so a
				// battery with both charge and safety errors shows only the charge error.
				if (HasFailedError)
				{
					return string.Format("{0} (BATTERY FAILED, {1}-{2})", BatteryState, 126, 1443);
				}
				if (HasChargeError)
				{
					return string.Format("{0} (CHARGE ERROR, {1}-{2})", BatteryState, 125, 1443);
				}
				if (HasDataError)
				{
					return string.Format("{0} (DATA ERROR, {1}-{2})", BatteryState, 124, 1443);
				}
				if (HasSafetyError)
				{
					return string.Format("{0} (NEEDS CHARGE, {1}-{2})", BatteryState, 134, 1443);
				}
				return BatteryState.ToString();
			}
		}

		[ExcludeFromUpdateTest]
		public int UsableChargePercentage => BatteryState.CanDischarge(PowerNotGoodFiltered) ? ChargePercentage : 0;

		[ExcludeFromUpdateTest]
		public int UsableChargeLevel => BatteryState.CanDischarge(PowerNotGoodFiltered) ? ChargeLevel : 0;

		bool mShowInUserDisplay = false;
		/// <summary>
		/// Determines whether this battery should appear in the embedded display on the tool.
		/// This value is calculated based on the battery config and slot/ups.
		/// </summary>
		public bool ShowInUserDisplay
		{
			get => mShowInUserDisplay;
			set
			{
				mShowInUserDisplay = value;
			}
		}
		public BatteryDisplay Clone()
		{
			BatteryDisplay clone = Clone<BatteryDisplay>();
			// These two values are set explicitly on the clone after Clone<BatteryDisplay>().
			clone.ShowInUserDisplay = ShowInUserDisplay;
			clone.PowerNotGoodFiltered = PowerNotGoodFiltered;
			return clone;
		}

		//----------------------------------
		// IBattery interface implementation
		int IBattery.ChargeLevel => ChargeLevel;
		int IBattery.ChargePercentage => ChargePercentage;
		int? IBattery.ChargingStatus => ChargingStatus;
		int? IBattery.SafetyStatus => SafetyStatus;
	}
}
