/*
 * Simulates a battery control system in software so a GUI can drive battery states without
 * hardware attached. Construction builds eight BatterySimulatorVM entries, two UPS slots followed
 * by six non-UPS slots, from database records or generated placeholders. A 15-second periodic
 * timer and the UI property setters push changes through UpdateBatteryStatus, which hands off to a
 * subclass hook, and then through SendBatteryStatus. SendBatteryStatus feeds each battery's packet
 * and a synthesized status packet into one shared base status, stamps and validates the result,
 * and raises BatteryStatusUpdated on a background task. Reset and eject requests are simulated
 * asynchronously and summarized in AdditionalInfoDisplay.
 */
using Common;
using Common.Timers;
using PeriodicTimer = Common.Timers.PeriodicTimer; // System.Threading has a PeriodicTimer on .NET 6+
using Database;
using Database.Getters;
using Database.Validators;
using GuiShared.Device.Hardware.BatteryStatus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ToolControlHardware.Batteries;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.Device.Hardware.Mocks
{
    /// <summary>
    /// Mock Battery System so that we can control battery states from GUI app, used to allow testing from VS without
    /// hardware.  Values normally set through hardware should have a corresponding get/set value in this class to
    /// simulate the change
    /// </summary>
    public abstract class AbstractBatterySystemSimulatorVM : NotifyPropertyChangedBase, IBatteryStatusProvider, IDisposable
    {
        #region Constructor(s) / Destructor

        public AbstractBatterySystemSimulatorVM(IDeviceInfoBase info, BatteryControlConfig initialConfig, bool supportsBatterySystemReset = false)
        {
            // mInfo must be set first, because InitBatteryCollections reads its connection string,
            // device serial number and location.
            mInfo = info;
            SupportsBatterySystemReset = supportsBatterySystemReset;
            // The collections are built before the configuration is stored. At this point
            // HasUpsBattery and HasExternalBatteries are still false, so the
            // GenerateBatteryUpdates assignment at the end of InitBatteryCollections leaves
            // updates off.
            InitBatteryCollections(initialConfig);
            // mResetBatteriesAtHardwareConfigChange is still false here, so this setter only
            // creates mBaseStatus and the visibility flags. It does not reinitialize the batteries
            // that InitBatteryCollections has just prepared.
            RechargeableHardwareConfig = initialConfig;
            // This turns updates on only after mBaseStatus exists. The setter sends an immediate
            // status, which needs mBaseStatus, and then starts the timer.
            GenerateBatteryUpdates = true;
            // Each assignment runs the setter. That calls the abstract
            // UpdateBatteryStatus_SpecificHardware hook, and the derived override runs before the
            // derived constructor body has executed.
            AC_PluggedIn = true;
            // The flag is set last so that only later configuration changes, such as those made
            // from the UI, reset battery stats and visibility.
            mResetBatteriesAtHardwareConfigChange = true;
        }
        public virtual void Dispose()
        {
            // The timer is stopped before it is disposed and then set to null. A second Dispose
            // call therefore skips this block.
            if (mBatteryStatusTimer != null)
            {
                mBatteryStatusTimer.Stop();
                mBatteryStatusTimer.Dispose();
                mBatteryStatusTimer = null;
            }

            // Need to remove PropertyChangeHandler from the batteries so that views no longer have references to this object
            if (Batteries != null)
            {
                foreach (var battSim in Batteries)
                {
                    // This removes the handler that InitBatteryCollections attached, which
                    // otherwise keeps this object reachable from each battery view model.
                    RemovePropertyChangeHandler(battSim);
                }
            }
        }

        #endregion Constructor(s) / Destructor

        #region Methods

        /// <summary>
        /// The AC_Present flag and the configuration decide whether the simulated device has lost
        /// every usable power source. In every case the status event is raised afterwards, unless a
        /// reset is active.
        /// </summary>
        public void SimulateBatteryStatusUpdated(BatteryControlStatus status)
        {
            // Do not generate updates while the emulated device is actively performing a battery reset
            if (BatteryResetActive)
            {
                return;
            }

            if (!status.AC_Present)
            {
                // A battery counts as usable only if it is not powered off and its charge level is
                // above zero. For example, a battery in the normal state with a charge level of 0
                // does not count.
                var validBatts = status.BatteryStatuses.Where(b => !b.BatteryState.IsPoweredOff() && (b.ChargeLevel > 0));
                switch (status.Config)
                {
                    //in the special case if they are in thesting units weand disable the charge level, that means they have pulled the batteries out
                    case BatteryControlConfig.NotConfiguredOrSupported:
                        PullThePlug();
                        break;

                    // For configurations that rely on UPS batteries, power is considered lost only
                    // when no usable battery sits in a UPS slot. Usable non-UPS batteries do not
                    // prevent it.
                    case BatteryControlConfig.Redundant_internal_UPS:
                    case BatteryControlConfig.Redundant_external_and_UPS_batteries:
                        if (!validBatts.Any(b => b.UpsSlot))
                        {
                            PullThePlug();
                        }
                        break;

                    // This case is the mirror of the UPS case: only usable non-UPS batteries keep
                    // the device powered.
                    case BatteryControlConfig.Redundant_internal_batteries:
                        if (!validBatts.Any(b => !b.UpsSlot))
                        {
                            PullThePlug();
                        }
                        break;

                    case BatteryControlConfig.Non_Redundant_internal_batteries:
                        // For non-redundant internal batteries, any usable battery in any slot is
                        // enough.
                        if (!validBatts.Any())
                        {
                            PullThePlug();
                        }
                        break;
                }
            }

            // Fire event outside of lock to prevent deadlock in GUI
            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                // SendBatteryStatus calls this method while holding mSendStatusLock. Raising the
                // event on a background task lets handlers run without holding that lock.
                BatteryStatusUpdated?.Invoke(status);
            });
        }

        /// <summary>
        /// The base behavior only logs and flushes. Subclasses may override it to act on the loss
        /// of power.
        /// </summary>
        protected virtual void PullThePlug()
        {
            Log.Write(Log.Type.DIAGNOSTIC, "***** All power sources removed from emulator, this should shutdown application *****");
            Log.Flush();
        }

        public void ResetBatteryStatusInterface(Action<ConditionInfo> resultCallback)
        {
            // A second request while BatteryResetActive is set throws instead of queueing. The
            // flag is only raised inside the background task, so it guards against calls that
            // arrive after the task has started.
            if (BatteryResetActive)
            {
                throw new Exception("Unexpected call to ResetBatteryStatusInterface before previous call completed");
            }

            // Simulate a battery reset process to aid with GUI testing
            if (SupportsBatterySystemReset)
            {
                // When SupportsBatterySystemReset is false, nothing happens and resultCallback is
                // never invoked.
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                {
                    Log.Write("Got request to simulate battery reset");

                    // Updates are disabled before the reset flag is raised, which stops the timer.
                    // Meanwhile SimulateBatteryStatusUpdated and SetBatteryEjectMode return early
                    // while the flag is set.
                    GenerateBatteryUpdates = false;
                    BatteryResetActive = true;

                    System.Threading.Thread.Sleep(5000);
                    Log.Write("Completed simulated battery reset");

                    // Re-enable genertion of battery updates to let system know reset is complete
                    BatteryResetActive = false;
                    // The flag is cleared before the callback runs, so a caller may start another
                    // reset from inside the callback. Updates are re-enabled after it, which sends
                    // a fresh status and restarts the timer.
                    resultCallback?.Invoke(new ConditionInfo(ConditionCodes.CONDITION_NORMAL, ConditionLocations.BATTERY, null));
                    GenerateBatteryUpdates = true;
                    SendBatteryStatus();
                });
            }
        }

        public bool SupportsBatterySystemReset { get; }

        public event Action<BatteryControlStatus> BatteryStatusUpdated;

        /// <summary>
        /// During an active reset the request is dropped and resultCallback is never called.
        /// Otherwise the eject flag and the info line change on a background task, followed by a
        /// CONDITION_NORMAL result. isUserRequest is not used by this method.
        /// </summary>
        public void SetBatteryEjectMode(bool isEjectMode, bool isUserRequest, Action<ConditionCodes> resultCallback)
        {
            // Do not generate updates while the emulated device is actively performing a battery reset
            if (BatteryResetActive)
            {
                return;
            }

            BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                Thread.Sleep(10);
                mBatteryEjectModeActive = isEjectMode;

                // Passing null lets UpdateAdditionalInfoDisplay build the lines itself, so any
                // lines a subclass adds on other paths are replaced.
                UpdateAdditionalInfoDisplay(null);
                resultCallback?.Invoke(ConditionCodes.CONDITION_NORMAL);
            });
        }

        #endregion Methods

        #region Properties

        private readonly bool mResetBatteriesAtHardwareConfigChange = false;
        private bool mBatteryResetActive = false;
        /// <summary>
        /// Flag to control if the user performed a battery reset and thus status updates are not being sent
        /// </summary>
        public bool BatteryResetActive
        {
            get
            {
                return mBatteryResetActive;
            }
            set
            {
                // No equality check is made, so every assignment raises PropertyChanged.
                // UpdateAdditionalInfoDisplay reads the backing field directly.
                mBatteryResetActive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// AC Power present (plugged into wall) or not
        /// </summary>
        private bool mAC_PluggedIn = true;
        public bool AC_PluggedIn
        {
            get
            {
                return mAC_PluggedIn;
            }

            set
            {
                // There is no equality check. Every assignment recomputes the battery state
                // without changing charge levels and then sends a status, even when the value does
                // not change.
                mAC_PluggedIn = value;
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag to specify if to generate periodic battery status updates or not
        /// </summary>
        private bool mGenerateBatteryUpdates = false;
        public bool GenerateBatteryUpdates
        {
            get
            {
                return mGenerateBatteryUpdates;
            }

            set
            {
                // Only real changes act. Turning updates on sends one status at once and then
                // starts the timer. Turning them off stops the timer, and the timer callback also
                // checks this flag.
                if (mGenerateBatteryUpdates != value)
                {
                    mGenerateBatteryUpdates = value;
                    if (value)
                    {
                        SendBatteryStatus();
                        mBatteryStatusTimer?.Start();
                    }
                    else
                    {
                        mBatteryStatusTimer?.Stop();
                    }

                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// This array holds four flags. Index 0 belongs to the UPS batteries, and indices 1 to 3
        /// each cover a pair of non-UPS slots, as mapped by GetPowerNotGoodBitForBattery.
        /// GetStatusPacket reports them only when ReportPowerNotGoodBits is true.
        /// </summary>
        protected readonly bool[] mPwrNotGood = new bool[4];
        /// <summary>
        /// Flag to control if battery 1 status should set power not good bit
        /// </summary>
        public bool PwrNotGoodUps
        {
            get
            {
                return mPwrNotGood[0];
            }

            set
            {
                mPwrNotGood[0] = value;
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag to control if battery 0 status should set power not good bit
        /// </summary>
        public bool PwrNotGood01
        {
            get
            {
                return mPwrNotGood[1];
            }

            set
            {
                mPwrNotGood[1] = value;
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag to control if battery 1 status should set power not good bit
        /// </summary>
        public bool PwrNotGood02
        {
            get
            {
                return mPwrNotGood[2];
            }

            set
            {
                mPwrNotGood[2] = value;
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag to control if battery 1 status should set power not good bit
        /// </summary>
        public bool PwrNotGood03
        {
            get
            {
                return mPwrNotGood[3];
            }

            set
            {
                mPwrNotGood[3] = value;
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged();
            }
        }

        protected bool GetPowerNotGoodBitForBattery(BatteryDisplay battery)
        {
            //PwrNotGood arrays: [0], [1], [2], [3]
            // slots:           0  1   3  5   7   
            int index = (battery.UpsSlot ? 0 : (battery.Slot + 1)) / 2;

            // Slots that map outside 0 to 3, for example slot 7, which gives 8/2 = 4, or a
            // negative slot, report false instead of throwing.
            if (index >= 0 && index < mPwrNotGood.Length)
            {
                return mPwrNotGood[index];
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Collection of batteries for simulator
        /// </summary>
        public List<BatterySimulatorVM> Batteries { get; private set; } = null;

        /// <summary>
        /// All possible battery control configurations
        /// </summary>
        public IEnumerable<BatteryControlConfig> RechargeableHardwareConfigValues
        {
            // A new enumeration over every BatteryControlConfig value is built on each get, for
            // use as a selection list.
            get { return Enum.GetValues(typeof(BatteryControlConfig)).Cast<BatteryControlConfig>(); }
        }

        /// <summary>
        /// Current battery control cconfiguration
        /// </summary>
        private BatteryControlConfig mRechargeableHardwareConfig;
        public BatteryControlConfig RechargeableHardwareConfig
        {
            get { return mRechargeableHardwareConfig; }

            set
            {
                mRechargeableHardwareConfig = value;

                HasUpsBattery = mRechargeableHardwareConfig.HasUPS();
                HasExternalBatteries = mRechargeableHardwareConfig.HasExternalBatteries();
                // A new base status replaces the old one, so any battery data accumulated under
                // the previous configuration is discarded. The next GetBatteryTestData call
                // rebuilds it.
                mBaseStatus = new BatteryControlStatus(mRechargeableHardwareConfig);

                // If set by user automatically HW has been reset, if set by startup we need to wait until after init is complete
                if (mResetBatteriesAtHardwareConfigChange)
                {
                    // Each battery's visibility is recomputed first, because its ShowInUserDisplay
                    // value then decides whether InitBatteryStats gives it full or empty stats.
                    Batteries.ForEach((b) =>
                    {
                        b.UpdateVisibilityForSystemConfig(mRechargeableHardwareConfig);
                        InitBatteryStats(b.Battery, b.Battery.ShowInUserDisplay);
                    });
                }

                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// used to control UPS battery visibility
        /// </summary>
        private bool mHasUpsBattery;

        public bool HasUpsBattery
        {
            get { return mHasUpsBattery; }

            set
            {
                mHasUpsBattery = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Used to control no-Ups battery visibility
        /// </summary>
        private bool mHasExternalBatteries;
        public bool HasExternalBatteries
        {
            get { return mHasExternalBatteries; }

            set
            {
                mHasExternalBatteries = value;
                OnPropertyChanged();
            }
        }

        #endregion Properties

        #region Member Variables

        protected IDeviceInfoBase mInfo;
        private BatteryControlStatus mBaseStatus;
        /// <summary>
        /// The timer is created in InitBatteryCollections and is only started or stopped through
        /// GenerateBatteryUpdates.
        /// </summary>
        private PeriodicTimer mBatteryStatusTimer;
        protected bool mBatteryEjectModeActive = false;
        private readonly int BATTERY_STATUS_TIMER_PERIOD_MSECS = 15000;

        #endregion Member Variables

        #region Private/Protected

        private void InitBatteryCollections(BatteryControlConfig initialHwConfig)
        {
            List<BatteryDisplay> dbBatts;
            // Without a connection string, the database is skipped and every slot receives a
            // generated placeholder battery.
            if (mInfo.DbConnectionString != null)
            {
                using (var dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    dbConnection.Open();
                    // The database records are cloned into BatteryDisplay objects and held in a
                    // list, so the connection can close before the slots are filled.
                    dbBatts = new WcfBatteryGetter(dbConnection).GetAll().Select(b => b.Clone<BatteryDisplay>()).ToList();
                }
            }
            else
            {
                dbBatts = new List<BatteryDisplay>();
            }
            BatteryDisplay getValidBatteryOrDefault(bool isUpsSlot, int targetSlot)
            {
                // When several records share the same slot and UPS flag, the first one wins.
                var batt = dbBatts.FirstOrDefault(b => (b.UpsSlot == isUpsSlot) && (b.Slot == targetSlot));

                // A database battery is used only if it exists and the validator reports no
                // errors. It then has its safety and charging status cleared and its display
                // visibility set for the initial configuration, while any other record is replaced
                // by a placeholder.
                if (batt != null && !WcfBatteryValidator.Validate(batt).Any())
                {
                    batt.SafetyStatus = 0;
                    batt.ChargingStatus = 0;
                    batt.UpdateShowInUserDisplay(initialHwConfig);
                }
                else
                {
                    batt = GenerateDummyBattery(targetSlot, isUpsSlot, initialHwConfig);
                }

                return batt;
            }

            // The order of this list matters. Indices 0 and 1 hold UPS slots 1 and 2, and indices
            // 2 to 7 hold non-UPS slots 1 to 6. GetStatusPacket reads Batteries by these fixed
            // indices.
            var batts = Enumerable.Concat(
                Enumerable.Range(1, 2).Select(targetSlot => getValidBatteryOrDefault(true, targetSlot))
           .Select(batt => new BatterySimulatorVM(mInfo, batt, AC_PluggedIn)),
                Enumerable.Range(1, 6).Select(targetSlot => getValidBatteryOrDefault(false, targetSlot))
           .Select(batt => new BatterySimulatorVM(mInfo, batt, AC_PluggedIn)))
             .ToList();

            // Need to wire up events to update the status as GUI changes, had to refactor since I didn't want the other simulated versions
            // to have to implement their own event management
            batts.ForEach((battSim) => AddPropertyChangeHandler(battSim, (sender, e) =>
            {
                // Only insertion and error changes trigger an immediate status. Other battery
                // property changes wait for the timer or another setter.
                if (e.PropertyName == nameof(battSim.IsInserted) ||
                    e.PropertyName == nameof(battSim.IsError) )
                {
                    SendBatteryStatus();
                }
            }));

            Batteries = new List<BatterySimulatorVM>(batts);

            // The timer fires every 15000 ms. It advances charge levels (true) before sending,
            // while UI-driven updates pass false.
            mBatteryStatusTimer = new PeriodicTimer(() =>
            {
                if (GenerateBatteryUpdates)
                {
                    UpdateBatteryStatus(true);
                    SendBatteryStatus();
                }
            }, BATTERY_STATUS_TIMER_PERIOD_MSECS);

            GenerateBatteryUpdates = HasUpsBattery || HasExternalBatteries;
        }

        private readonly Object mUpdateBatteryStatusLock = new Object();
        private void UpdateBatteryStatus(bool updateChargeLevels)
        {
            // The timer thread and the UI property setters can both reach this point, so the lock
            // runs the subclass hook one call at a time.
            lock (mUpdateBatteryStatusLock)
            {
                UpdateBatteryStatus_SpecificHardware(updateChargeLevels);
            }
        }
        protected abstract void UpdateBatteryStatus_SpecificHardware(bool updateChargeLevels);

        protected BatteryChargerDisabledFlags mBatteryChargerDisabledFlags = BatteryChargerDisabledFlags.NONE;

        private string GenerateDummyBatterySerialNumber(int slot, bool isUps)
        {
            // The serial number is built from a fixed prefix, a UPS digit (1 or 0), the slot and
            // characters 1 through 7 of the device serial number. For example, UPS slot 2 yields
            // "20200112" followed by those seven characters. The device serial number must be at
            // least eight characters long, or Substring throws.
            return $"202001{(isUps ? 1 : 0)}{slot}{mInfo.Device.SerialNumber.Substring(1, 7)}";
        }

        private BatteryDisplay GenerateDummyBattery(int slot, bool isUps, BatteryControlConfig initialHwConfig)
        {
            var batt = new BatteryDisplay(slot, isUps, initialHwConfig)
            {
                SerialNumber = GenerateDummyBatterySerialNumber(slot, isUps),
                LocationId = mInfo.DeviceLocation.Id,
                Slot = slot,
                UpsSlot = isUps,
            };

            // Placeholders get stats according to whether they are shown for the initial
            // configuration. Hidden slots come out as missing with a charge of zero.
            InitBatteryStats(batt, batt.ShowInUserDisplay);

            return batt;
        }

        private void InitBatteryStats(BatteryDisplay battery, bool isValidBattery)
        {
            // A shown battery starts at a charge level and capacity of 5000 (full), in the normal
            // state, at 85 °F.
            battery.ChargeLevel = isValidBattery ? 5000 : 0;
            battery.ChargeCapacity = isValidBattery ? 5000 : 0;
            battery.BatteryState = isValidBattery ? BatteryState.BATTERY_NORMAL : BatteryState.BATTERY_MISSING;
            battery.TemperatureDegF = isValidBattery ? 85 : 0;
            if (isValidBattery)
            {
                battery.ManufacturingDate = (DateTime)battery.ExtractManufacturingDateFromSerialNumber();
            }
            else
            {
                // A missing battery gets DateTime.MinValue as its manufacturing date, instead of a
                // date parsed from its serial number.
                battery.ManufacturingDate = new DateTime(1, 1, 1);
            }
        }

        private readonly Object mSendStatusLock = new Object();
        private void SendBatteryStatus()
        {
            // Don't let multiple threads mess with the status data at the same time
            lock (mSendStatusLock)
            {
                BatteryControlStatus batteryStat = GetBatteryTestData();

                // One timestamp is shared by every present battery in this status. Absent
                // batteries keep their earlier LastUpdatedTime.
                var validationTime = DateTime.UtcNow;
                // Before sending out battery information we need to update the timestamps, since these are outside of the health message
                // scheme.
                foreach (var batteryDisplay in batteryStat.BatteryStatuses)
                {
                    if (batteryDisplay.BatteryState.IsBatteryPresent())
                    {
                        batteryDisplay.LastUpdatedTime = validationTime;
                    }
                }
                var copyStatus = new BatteryControlStatus(batteryStat);

                // A status that fails validation is logged and no event is raised for it, so
                // listeners keep the last valid status.
                if (BatteryControlStatusValidator.Validate(copyStatus, out var errors).Count == 0)
                {
                    SimulateBatteryStatusUpdated(copyStatus);
                }
                else
                {
                    Log.Write(Log.Type.DIAGNOSTIC, errors);
                }
            }
        }

        protected virtual BatteryControlStatus GetBatteryTestData()
        {
            foreach (var bat in Batteries)
            {
                // Each battery's packet is applied to the shared mBaseStatus in turn. The serial
                // number is then copied onto the matching entry, which is found by slot number and
                // UPS flag, because the packet path does not set it. Batteries with no matching
                // entry are skipped.
                mBaseStatus.ExtractFromHealthPayload(bat.GenerateBatteryUpdateDataPacket());
                var updateBattery = bat.Battery;

                bool dataMatched(BatteryDisplay bs)
                {
                    return (bs.Slot == updateBattery.Slot) && (bs.UpsSlot == updateBattery.UpsSlot);
                };
                var targetBattery = mBaseStatus.BatteryStatuses.FirstOrDefault(dataMatched);
                targetBattery?.UpdateSerialNumber(updateBattery.SerialNumber);
            }

            // Generate the main status packet
            mBaseStatus.ExtractFromHealthPayload(GetStatusPacket());

            // Callers receive a new BatteryControlStatus built from mBaseStatus rather than
            // mBaseStatus itself, which this method keeps updating on every call.
            var retVal = new BatteryControlStatus(mBaseStatus);
            return retVal;
        }

        private byte[] GetStatusPacket()
        {
            // The packet is seven bytes: a tag byte, then a tag and two bytes of the presence and
            // charging word, then a tag and two bytes of the flags word.
            byte[] dataPct5 = new byte[7];
            int index = 0;

            // Make battery presence bits
            dataPct5[index++] = 0x20;

            // The low six bits mark present non-UPS batteries (indices 2 to 7), bits 0x40 and 0x80
            // mark the UPS batteries, and the upper byte repeats that layout for charging. For
            // example, a present non-UPS battery at index 2 plus a present, charging UPS battery
            // at index 0 gives 0x0001 | 0x0040 | 0x4000 = 0x4041.
            var batteryValidData =
                (Batteries[2].Battery.BatteryState.IsBatteryPresent() ? 0x0001 : 0000) |
                (Batteries[3].Battery.BatteryState.IsBatteryPresent() ? 0x0002 : 0000) |
                (Batteries[4].Battery.BatteryState.IsBatteryPresent() ? 0x0004 : 0000) |
                (Batteries[5].Battery.BatteryState.IsBatteryPresent() ? 0x0008 : 0000) |
                (Batteries[6].Battery.BatteryState.IsBatteryPresent() ? 0x0010 : 0000) |
                (Batteries[7].Battery.BatteryState.IsBatteryPresent() ? 0x0020 : 0000) |

                // Yes, the UPS batteries are at the 'end'
                (Batteries[0].Battery.BatteryState.IsBatteryPresent() ? 0x0040 : 0000) |
                (Batteries[1].Battery.BatteryState.IsBatteryPresent() ? 0x0080 : 0000) |

                (Batteries[2].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x0100 : 0000) |
                (Batteries[3].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x0200 : 0000) |
                (Batteries[4].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x0400 : 0000) |
                (Batteries[5].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x0800 : 0000) |
                (Batteries[6].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x1000 : 0000) |
                (Batteries[7].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x2000 : 0000) |

                // Manually added 2 bits shifted to make room for the 'BUT IS IDENTIFYING UI' for the userDisplay
                (Batteries[0].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x4000 : 0000) |
                (Batteries[1].Battery.BatteryState == BatteryState.BATTERY_CHARGING ? 0x8000 : 0000);
                
            // And add these validation flags to the message
            dataPct5[index++] = 0x20;
            // The word is split with GetByte(0) followed by GetByte(1), so the byte order matches
            // what ExtractFromHealthPayload reads back.
            dataPct5[index++] = batteryValidData.GetByte(0);
            dataPct5[index++] = batteryValidData.GetByte(1);

            // The discharging bits follow the same battery order as the presence bits, and AC
            // power is 0x0100. For example, AC plugged in with the battery at index 3 discharging
            // gives 0x0102. The power-not-good flags land in 0x1000 to 0x8000, with index 0 at
            // 0x8000.
            var flags = ((Batteries[2].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0001 : 0000)
                | ((Batteries[3].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0002 : 0000)
                | ((Batteries[4].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0004 : 0000)
                | ((Batteries[5].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0008 : 0000)
                | ((Batteries[6].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0010 : 0000)
                | ((Batteries[7].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0020 : 0000)

                // Yes, the UPS batteries are at the 'end' of the status bits
                | ((Batteries[0].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0040 : 0000)
                | ((Batteries[1].Battery.BatteryState == BatteryState.BATTERY_DISCHARGING) ? 0x0080 : 0000)

                | (AC_PluggedIn ? 0x0100 : 00)
                // Yes I know it's an enumerated place holder bit in the message, I just repurposed it for the UI debug info line
                | ((ReportPowerNotGoodBits && mPwrNotGood[0]) ? 0x8000 : 0000)
                | ((ReportPowerNotGoodBits && mPwrNotGood[1]) ? 0x1000 : 0000)
                | ((ReportPowerNotGoodBits && mPwrNotGood[2]) ? 0x2000 : 0000)
                | ((ReportPowerNotGoodBits && mPwrNotGood[3]) ? 0x4000 : 0000)
                ;
            dataPct5[index++] = 0x21;
            dataPct5[index++] = flags.GetByte(0);
            dataPct5[index++] = flags.GetByte(1);

            return dataPct5;
        }

        /// <summary>
        /// The base class never reports the power-not-good flags. Subclasses override this property
        /// to include them in the flags word.
        /// </summary>
        protected virtual bool ReportPowerNotGoodBits { get => false; }

        private string mAdditionalInfoDisplay;
        public string AdditionalInfoDisplay
        {
            get => mAdditionalInfoDisplay;
            set
            {
                // Assigning the same text again raises no PropertyChanged.
                if (mAdditionalInfoDisplay != value)
                {
                    mAdditionalInfoDisplay = value;
                    OnPropertyChanged();
                }
            }
        }
        protected virtual void UpdateAdditionalInfoDisplay(List<string> infoLines = null)
        {
            // Lines from a caller-supplied list are kept, and the reset or eject line is appended
            // to that same list. An active reset takes precedence over eject mode, so only one of
            // the two lines appears.
            infoLines = infoLines ?? new List<string>();

            if(mBatteryResetActive)
            {
                infoLines.Add($"BATTERY RESET ACTIVE");
            }
            else if(mBatteryEjectModeActive)
            {
                infoLines.Add($"BATTERY EJECT ACTIVE");
            }

            // With no lines at all, the display is set to null rather than to empty text.
            if(infoLines.Count > 0)
            {
                AdditionalInfoDisplay = string.Join(Environment.NewLine, infoLines);
            }
            else
            {
                AdditionalInfoDisplay = null;
            }
        }
        private void OnBatteryEjectModeUpdated(bool isActive)
        {
            mBatteryEjectModeActive = isActive;
            UpdateAdditionalInfoDisplay();
        }

        #endregion Private/Protected
    }
}
