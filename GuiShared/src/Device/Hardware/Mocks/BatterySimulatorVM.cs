/*
 * Simulates one battery slot for the mock hardware UI. Commands insert or remove the battery,
 * nudge its charge, and toggle data, charge, failed and serial-number-change faults, while charger
 * inputs pushed in from outside decide its BatteryState. While any error flag is set, the exposed
 * BatteryDisplay is a clone carrying the faults; the clean object is kept aside so it can be
 * restored. UpdateChargeLevel steps the charge by one percent per call.
 * GenerateBatteryUpdateDataPacket serializes the current display values into a byte packet tagged
 * with BatteryStatusPollingTypes values.
 */
using System;
using System.Windows.Input;
using Common;
using GuiShared.Device.Hardware.BatteryStatus;
using ToolControlHardware.Batteries;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Database.Validators;

namespace GuiShared.Device.Hardware.Mocks
{
    public class BatterySimulatorVM : NotifyPropertyChangedBase, IBattery

    {
        /// <summary>
        /// Points at the error clone while IsError is true and at the clean object otherwise.
        /// </summary>
        public BatteryDisplay Battery { get; private set; }

        private bool mAcPluggedIn;
        private bool mChargerDisabled;
        private bool mPowerNotGood;

        public ICommand ToggleInsertedCommand { get; }
        public ICommand IncreaseChargeCommand { get; }
        public ICommand DecreaseChargeCommand { get; }
        public ICommand ToggleDataErrorCommand { get; }
        public ICommand ToggleChargeErrorCommand { get; }
        public ICommand ToggleFailedErrorCommand { get; }
        public ICommand ToggleSerialNumberChangeCommand { get; }

        private bool mIsError = false;
        private bool mIsDataError;
        private bool mIsChargeError;
        private bool mIsFailedError;

        private const int PERCENT_DELTA_AT_UPDATE = 1;
        private const int MANUAL_CHARGE_UPDATE_PERCENTAGE = 10;
        private bool mSerialNumberChangeActive;
        /// <summary>
        /// Holds the clean battery while an error clone is shown. It stays null until the first
        /// error is applied.
        /// </summary>
        private BatteryDisplay mNonErrorBattery;

		public BatterySimulatorVM(IDisplayManagerBase info, BatteryDisplay battery, bool acPluggedIn)
		{
            Battery = battery;

			mAcPluggedIn = acPluggedIn;

			// Each Create overload pairs a property selector with a predicate. The charge and
			// serial commands read IsDataError and yield true only when there is no data error;
			// the data-error toggle yields true only while a battery is inserted.
			ToggleInsertedCommand = info.CommandFactory.Create(x => ToggleInsertedCommandExecute(), ConditionLocations.BatterySimulatorToggleInsert, HandlerType.DisplayOverlay_Background);
            IncreaseChargeCommand = info.CommandFactory.Create<BatterySimulatorVM, bool>(x => IncreaseChargeCommandExecute(), this, x => x.IsDataError, dataError => !dataError, ConditionLocations.BatterySimulatorIncreaseCharge, HandlerType.DisplayOverlay_Background);
            DecreaseChargeCommand = info.CommandFactory.Create<BatterySimulatorVM, bool>(x => DecreaseChargeCommandExecute(), this, x => x.IsDataError, dataError => !dataError, ConditionLocations.BatterySimulatorDecreaseCharge, HandlerType.DisplayOverlay_Background);
			ToggleDataErrorCommand = info.CommandFactory.Create<BatterySimulatorVM, bool>(x => ToggleDataErrorCommandExecute(), this, x => x.IsInserted, inserted => inserted, ConditionLocations.BatterySimulatorToggleDataError, HandlerType.DisplayOverlay_Background);
            // Because | binds tighter than &&, the predicate reads inserted && (!failedError |
            // chargeError). It is true for an inserted battery with no failed error, or for one
            // whose charge error is set so that it can be cleared. The failed-error predicate
            // mirrors this with the two flags swapped.
            ToggleChargeErrorCommand = info.CommandFactory.Create<BatterySimulatorVM, bool, bool, bool>(x => ToggleChargeErrorCommandExecute(), this, x => x.IsInserted, x => x.IsFailedError, x => x.IsChargeError, (inserted, failedError, chargeError) => inserted && !failedError | chargeError, ConditionLocations.BatterySimulatorToggleChargeError, HandlerType.DisplayOverlay_Background);
            ToggleFailedErrorCommand = info.CommandFactory.Create<BatterySimulatorVM, bool, bool, bool>(x => ToggleFailedErrorCommandExecute(), this, x => x.IsInserted, x => x.IsChargeError, x => x.IsFailedError, (inserted, chargeError, faultError) => inserted && !chargeError | faultError, ConditionLocations.BatterySimulatorToggleFaultError, HandlerType.DisplayOverlay_Background);
            ToggleSerialNumberChangeCommand = info.CommandFactory.Create<BatterySimulatorVM, bool>(x => ToggleSerialNumberChangeCommandExecute(), this, x => x.IsDataError, isDataError => !isDataError, ConditionLocations.BatterySimulatorToggleSerialNumberChange, HandlerType.DisplayOverlay_Background);
        }

		public int ChargeLevel => Battery.ChargeLevel;
        public int ChargePercentage => Battery.ChargePercentage;
        public int? ChargingStatus => Battery.ChargingStatus;
        public int? SafetyStatus => Battery.SafetyStatus;

        public void UpdateVisibilityForSystemConfig(BatteryControlConfig systemConfig)
        {
            Battery.UpdateShowInUserDisplay(systemConfig);
            OnPropertyChanged(nameof(Battery));
        }

        public bool IsInserted => Battery.BatteryState.IsBatteryPresent();

        public bool IsError { get => mIsError; set
            {
                if (mIsError != value)
                {
                    mIsError = value;
                    OnPropertyChanged(nameof(IsError));
                }
            }
        }

        public bool IsDataError
        {
            get => mIsDataError;
            set
            {
                if (mIsDataError != value)
                {
                    mIsDataError = value;
                    OnPropertyChanged(nameof(IsDataError));
                }
            }
        }

        public bool IsChargeError
        {
            get => mIsChargeError;

            set
            {
                if (mIsChargeError != value)
                {
                    mIsChargeError = value;
                    OnPropertyChanged(nameof(IsChargeError));
                }
            }
        }

        public bool IsFailedError
        {
            get => mIsFailedError;

            set
            {
                if (mIsFailedError != value)
                {
                    mIsFailedError = value;
                    OnPropertyChanged(nameof(IsFailedError));
                }
            }
        }

        /// <summary>
        /// For example, a UPS battery in slot 2 gives "UPS 2" and an ordinary battery in slot 2
        /// gives "2".
        /// </summary>
        public string Id => $"{(Battery.UpsSlot ? "UPS " : "")}{Battery.Slot}";

        public void ChargerStatusChanged(bool acPluggedIn, bool powerNotGood, bool chargerDisabled)
        {
            // UpdateStatus runs only when at least one of the three charger inputs actually
            // changed.
            bool isChanged = false;
            if (acPluggedIn != mAcPluggedIn)
            {
                mAcPluggedIn = acPluggedIn;
                isChanged = true;
            }
            if(powerNotGood != mPowerNotGood)
            {
                mPowerNotGood = powerNotGood;
                isChanged = true;
            }
            if (chargerDisabled != mChargerDisabled)
            {
                mChargerDisabled = chargerDisabled;
                isChanged = true;
            }
            if (isChanged)
                UpdateStatus();
        }

        public void UpdateChargeLevel(bool canDischarge = true)
        {
            // Status is refreshed first, so the charge-or-discharge choice below uses the current
            // charger inputs. A battery with HasError never charges, and it discharges only when
            // canDischarge is true, which lets the caller choose which batteries drain.
            UpdateStatus();
            if(!Battery.HasError && Battery.BatteryState == BatteryState.Charging)
            {
                UpdateChargeLevel(Battery.ChargePercentage + PERCENT_DELTA_AT_UPDATE);
            }
            else if(canDischarge && Battery.BatteryState == BatteryState.Discharging)
            {
                UpdateChargeLevel(Battery.ChargePercentage - PERCENT_DELTA_AT_UPDATE);
                // With no data error set, reapplying the current flags copies the new level into
                // the clean battery and rebuilds the error clone from it.
                if(IsChargeError || IsFailedError)
                {
                    UpdateErrorFlags(IsDataError, IsChargeError, IsFailedError);
                }
            }
        }

        private void UpdateChargeLevel(int targetChargePercent)
        {
            // Targets outside 0..100 are clamped before the level is computed.
            if(targetChargePercent < 0)
            {
                targetChargePercent = 0;
            }
            if(targetChargePercent > 100)
            {
                targetChargePercent = 100;
            }
            // For a capacity of 2000: 50% gives (int)1000.0 + 1 = 1001, and 100% gives min(2000,
            // 2001) = 2000. 0% gives 1, unless the capacity is 0.
            Battery.ChargeLevel = Math.Min(Battery.ChargeCapacity, (int)( Battery.ChargeCapacity  * ((double)targetChargePercent /100)) + 1 );
            OnPropertyChanged(nameof(ChargePercentage));
        }

        private void UpdateStatus()
        {
            // Power-not-good overrides everything else. Otherwise an inserted battery charges on
            // AC until ChargePercentage reaches 100 (then Full), shows Disabled when its charger
            // is off, and otherwise discharges; an absent battery is Removed. IsInserted reads the
            // current BatteryState, so this method keeps the existing present/absent state rather
            // than deciding it.
            if(mPowerNotGood)
            {
                if(IsInserted)
                {
                    Battery.BatteryState = BatteryState.NotGood_Inserted;
                }
                else
                {
                    Battery.BatteryState = BatteryState.NotGood_NotInserted;
                }
            }
            else if (IsInserted)
            { 
                if (mAcPluggedIn)
                {
                    if (ChargePercentage < 100)
                    {
                        Battery.BatteryState = BatteryState.Charging;
                    }
                    else
                    {
                        Battery.BatteryState = BatteryState.Full;
                    }
                }
                else if (mChargerDisabled)
                {
                    Battery.BatteryState = BatteryState.Disabled;
                }
                else
                {
                    Battery.BatteryState = BatteryState.Discharging;
                }
            }
            else
            {
                Battery.BatteryState = BatteryState.Removed;
            }
        }

        private void ToggleInsertedCommandExecute()
        {
            if (Battery.BatteryState.IsBatteryPresent())
            {
                // Removal drops the charge to the lowest level (0% maps to 1 unit through the
                // level formula) and keeps a not-good condition in its not-inserted form.
                UpdateChargeLevel(0);
                Battery.BatteryState = mPowerNotGood ? BatteryState.NotGood_NotInserted : BatteryState.Removed;
				Battery.ManufacturingDate = DateTime.MinValue;
            }
            else
            {
                // Insertion fills the battery. The serial is refreshed before the manufacturing
                // date is extracted, so the date follows any new serial. Error flags are reapplied
                // so that active faults cover the newly inserted battery.
                UpdateChargeLevel(100);
                if (Battery.BatteryState == BatteryState.NotGood_NotInserted)
                    Battery.BatteryState = BatteryState.NotGood_Inserted;
                else
                    Battery.BatteryState = BatteryState.Full;
                RefreshSerialNumber();
				Battery.ManufacturingDate = Battery.ExtractManufacturingDateFromSerialNumber() ?? DateTime.MinValue;
                UpdateErrorFlags(IsDataError, IsChargeError, IsFailedError);
            }

			OnPropertyChanged(nameof(IsInserted));
        }

        private void IncreaseChargeCommandExecute()
        {
            UpdateChargeLevel(ChargePercentage + MANUAL_CHARGE_UPDATE_PERCENTAGE);
        }

        private void DecreaseChargeCommandExecute()
        {
            int delta;
            // The step shrinks near empty: above 10% it is 10, above 5% it is 5, and otherwise 1.
            // For example, 7% drops to 2%, and 3% also drops to 2%.
            if(ChargePercentage > MANUAL_CHARGE_UPDATE_PERCENTAGE)
            {
                delta = MANUAL_CHARGE_UPDATE_PERCENTAGE;
            }
            else if(ChargePercentage > 5)
            {
                delta = 5;
            }
            else
            {
                delta = PERCENT_DELTA_AT_UPDATE;
            }

            UpdateChargeLevel(ChargePercentage - delta);
        }

        private void ToggleDataErrorCommandExecute()
        {
            UpdateErrorFlags(!IsDataError, IsChargeError, IsFailedError);
        }

        private void ToggleChargeErrorCommandExecute()
        {
            // The failed flag is left at its default of false, so toggling a charge error also
            // clears any failed error.
            UpdateErrorFlags(IsDataError, !IsChargeError);
        }

        private void ToggleFailedErrorCommandExecute()
        {
            // Likewise, toggling the failed error always clears the charge error.
            UpdateErrorFlags(IsDataError, false, !IsFailedError);
        }

        public bool SerialNumberChangeActive
        {
            get => mSerialNumberChangeActive;
            set
            {
                if (mSerialNumberChangeActive != value)
                {
                    mSerialNumberChangeActive = value;
                    OnPropertyChanged(nameof(SerialNumberChangeActive));
                }
            }
        }

        public void ToggleSerialNumberChangeCommandExecute()
        {
            SerialNumberChangeActive = !SerialNumberChangeActive;
        }

        /// <summary>
        /// Error display works on a clone: the clean battery is kept in mNonErrorBattery and
        /// restored, carrying the current charge level unless a data error blanked it, before new
        /// flags are applied. Flags not passed in are cleared.
        /// </summary>
        private void UpdateErrorFlags(bool dataError = false, bool chargeError = false, bool failedError = false)
        {
            if(IsError)
            {
                if (!IsDataError)
                    mNonErrorBattery.ChargeLevel = Battery.ChargeLevel;
                Battery = mNonErrorBattery;
                IsDataError = false;
                IsChargeError = false;
                IsFailedError = false;
            }

            IsError = dataError | chargeError | failedError;

            if(IsError)
            {
				mNonErrorBattery = Battery;
                // The clone carries the faults, so the clean object kept in mNonErrorBattery is
                // not altered by them.
                Battery = Battery.Clone();

                if (dataError)
                {
                    // A data error blanks the serial, charge, capacity, update time, manufacturing
                    // date and temperature.
                    Battery.SerialNumber = null;
                    Battery.ChargeLevel = 0;
                    Battery.ChargeCapacity = 0;
                    Battery.LastUpdatedTime = DateTime.MinValue;
                    Battery.ManufacturingDate = DateTime.MinValue;
                    Battery.TemperatureDegF = 0;
                    IsDataError = true;
                }

                // A failed error takes precedence. When both flags are requested, only the failed
                // status values are written and IsChargeError stays false.
                if (failedError)
                {
                    Battery.ChargingStatus = 0x10;
                    Battery.SafetyStatus = 0x0200 | 0x0080;
                    IsFailedError = true;
                }
                else if (chargeError)
                {
                    Battery.ChargingStatus = 0x10;
                    IsChargeError = true;
                }
            }
        }

        public byte[] GenerateBatteryUpdateDataPacket()
        {
            PeripheralIds battBaseId = Battery.UpsSlot ? PeripheralIds.UpsBattery1 : PeripheralIds.Battery1;
            // Slots are numbered from 1: slot 1 maps to the base id and slot 2 to the next id.
            PeripheralIds battId = battBaseId + Battery.Slot - 1;

            // One id byte followed by eight fields, each one tag byte plus two value bytes: 1 + 8
            // × 3 = 25.
            const int NUM_OF_BYTES = 25;
            byte[] retVal = new byte[NUM_OF_BYTES];
            var byteIdx = 0;
            retVal[byteIdx++] = (byte)battId;
            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.Voltage;
            retVal[byteIdx++] = Battery.Voltage.GetByte(0);
            retVal[byteIdx++] = Battery.Voltage.GetByte(1);

            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.Current;
            retVal[byteIdx++] = Battery.Current.GetByte(0);
            retVal[byteIdx++] = Battery.Current.GetByte(1);

            // Converts Fahrenheit to tenths of a kelvin, truncated. For example, 77 °F is 25 °C,
            // which is 298.15 K, stored as 2981.
            int temperatureKelvins = (int)(((Battery.TemperatureDegF - 32) * 5.0/9.0 + 273.15) * 10);
            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.Temperature;
            retVal[byteIdx++] = temperatureKelvins.GetByte(0);
            retVal[byteIdx++] = temperatureKelvins.GetByte(1);

            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.ChargeLevel;
            retVal[byteIdx++] = Battery.ChargeLevel.GetByte(0);
            retVal[byteIdx++] = Battery.ChargeLevel.GetByte(1);

            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.ChargeCapacity;
            retVal[byteIdx++] = Battery.ChargeCapacity.GetByte(0);
            retVal[byteIdx++] = Battery.ChargeCapacity.GetByte(1);

            // Packs the date into 16 bits: the day in bits 0-4, the month in bits 5-8, and years
            // since 1980 from bit 9 up.
            int encodedDate = (Battery.ManufacturingDate.Year - 1980) << 9 | (Battery.ManufacturingDate.Month << 5) | Battery.ManufacturingDate.Day;
            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.ManufacturingDate;
            retVal[byteIdx++] = encodedDate.GetByte(0);
            retVal[byteIdx++] = encodedDate.GetByte(1);

            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.SafetyStatus;
            // A null status is sent as two zero bytes.
            retVal[byteIdx++] = SafetyStatus != null ? ((int)SafetyStatus).GetByte(0) : (byte)0;
            retVal[byteIdx++] = SafetyStatus != null ? ((int)SafetyStatus).GetByte(1) : (byte)0;

            retVal[byteIdx++] = (byte)BatteryStatusPollingTypes.ChargingStatus;
            retVal[byteIdx++] = ChargingStatus != null ? ((int)ChargingStatus).GetByte(0) : (byte)0;
            retVal[byteIdx++] = ChargingStatus != null ? ((int)ChargingStatus).GetByte(1) : (byte)0;

            return retVal;
        }

		private void RefreshSerialNumber()
		{
			// The serial changes only when the change mode is on and the validator returns null
			// for the current serial.
			if (SerialNumberChangeActive)
			{
				if (WcfBatteryValidator.ValidateSerialNumber(Battery.SerialNumber) == null)
				{
					// Characters 4-5 are read as a number and cycled through 01..12, so "05"
					// becomes "06" and "12" becomes "01". The first four characters and the nine
					// characters after the pair are kept.
					string batteryLast2 = Battery.SerialNumber.Substring(4, 2);
					string newLast2 = ((int.Parse(batteryLast2) % 12) + 1).ToString("D2");
					string newSerialStr = Battery.SerialNumber.Substring(0, 4) + newLast2 + Battery.SerialNumber.Substring(6, 9);
					Battery.SerialNumber = newSerialStr;
                    // The clean copy is updated too, so restoring it after an error keeps the new
                    // serial.
                    if(mNonErrorBattery != null)
                    {
                        mNonErrorBattery.SerialNumber = newSerialStr;
                    }
				}
			}
		}
    }
}
