/*
 * Tracks the device's battery and power state, turns it into an overall Ok/Low/Critical level, and
 * reacts to it. Each new reading enters through BatteryStatusUpdated, which refreshes the bound
 * battery list, logs changes, writes level changes to the tool status table, plays sounds and runs
 * the shutdown check. A repeating power-check timer re-evaluates the current Status at intervals
 * that shorten as charge drops, and it ends the shutdown grace period that CheckForShutdownEvent
 * starts. ReportBatteryChanges compares each slot with the previous reading kept in a per-slot
 * dictionary. It uses that to write insert/eject, error and power-fault event logs, throttling
 * each kind per slot. Call SetHardwareInterface before the eject command can reach hardware, and
 * Dispose to stop both timers and the log-rollover subscription.
 */
using Common;
using Common.Timers;
using Database;
using Database.ChangeLogging;
using Database.Getters;
using Database.Validators;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using static GuiShared.Device.Hardware.BatteryStatus.BatteryShutdownConstants;

namespace GuiShared.Device.Hardware.BatteryStatus
{
    public class BatteryStatusMonitor : NotifyPropertyChangedBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Periodic status log timer, created on the first reading; LogStatus stops and restarts
        /// it, so a status line is written 15 minutes after the most recent log of any kind.
        /// </summary>
        private OneShotTimer mLogTimer;
        /// <summary>
        /// Drives OnPowerCheckTimerElapsed. That handler stops it on entry and restarts it in its
        /// finally block with an interval chosen from the current charge.
        /// </summary>
        private OneShotTimer mPowerCheckTimer;

        /// <summary>
        /// Latches that a BatteryChargeLow shutdown request was published, so it is sent once and a
        /// BatteryLowFaultAverted request can follow if the shutdown condition clears.
        /// </summary>
        private bool mLowBatteryShutdownPending = false;
        /// <summary>
        /// Set once a shutdown grace period has begun and turned into expired by the next
        /// power-check tick. Volatile because the timer handler and status updates both read and
        /// write these flags.
        /// </summary>
        private volatile bool mShutdownGracePending = false;
        private volatile bool mShutdownGraceExpired = false;

        private readonly IDeviceInfoBase mInfo;
        private IMainHwInterface mHwInterface = null;

        /// <summary>
        /// 15 minutes expressed in milliseconds.
        /// </summary>
        private const int STATUS_LOG_TIMEOUT_MSEC = 15 * 60 * 1000;
        /// <summary>
        /// Shortest power-check interval, also the default used whenever no branch picks a longer
        /// one.
        /// </summary>
        private const int POWER_CHECK_TIMEOUT_MINIMUM_SEC = 30;

        private BatteryStatusStates mCurrentBatteryStatusState;
        /// <summary>
        /// Index into Status.BatteryStatuses; -1 means no battery is selected.
        /// </summary>
        private int mSelectedBatteryIndex;
        private string mErrorDisplay;

        private bool mIsEjectMode = false;
        private bool mEjectCommandExecuting = false;

        private BatteryControlStatus mStatus;

        private string mSystemInfo;

        /// <summary>
        /// Per-slot history keyed by slot number and UPS flag, seeded lazily from the database on
        /// the first ReportBatteryChanges call.
        /// </summary>
        private Dictionary<(int BatterySlot, bool IsUpsBattery), BatterySlotEventInfo> mBatterySlotEventInfoDictionary = null;
        #endregion // Fields

        #region Constructor
        /// <summary>
        /// The persisted level is read first, so the first live reading only writes a database
        /// change when it differs from what was stored.
        /// </summary>
        public BatteryStatusMonitor(IDeviceInfoBase info)
        {
            mInfo = info;
            SystemInfo = mInfo.IdAndTimeStamp();

            mCurrentBatteryStatusState = DetermineBatteryStatusStateFromDb();
            Log.Write($"Battery status from db was {mCurrentBatteryStatusState}");

            // Log.LogRolloverEvent is a static event, so it holds this instance until Dispose
            // unsubscribes.
            Log.LogRolloverEvent += OnLogRolloverEvent;

            BatteryCollection = mInfo.ObservableCollectionFactory.Create<BatteryDisplay>();

            // The command is disabled while EjectCommandExecuting is true (predicate !x), which
            // blocks a second toggle until the hardware callback arrives.
            SetBatteryEjectModeCommand = mInfo.CommandFactory.Create(
                x => SetBatteryEjectModeCommandExecute(),
                this,
                x => x.EjectCommandExecuting,
                x => !x,
                ConditionLocations.StandardAccordion,
                HandlerType.DisplayOverlay_Background
                );

            LaunchDetailsScreenCommand = mInfo.CommandFactory.Create(
                x =>  new BatteryDetailsOverlayVM(this, mInfo).Launch(),
                ConditionLocations.BatteryDetailsAccordion,
                HandlerType.DisplayOverlay_Background,
                true,
                true
                );
        }
        #endregion // Constructor

        #region Commands
        public ICommand SetBatteryEjectModeCommand { get; }
        /// <summary>
        /// Requests the opposite of the current eject mode. Without a hardware interface it reports
        /// NoHardwareInterface through the same result handler, so the error overlay and the
        /// executing flag reset behave the same way.
        /// </summary>
        private void SetBatteryEjectModeCommandExecute()
        {
            EjectCommandExecuting = true;

            if (mHwInterface != null)
            {
                mHwInterface.SetBatteryEjectMode(!mIsEjectMode, true, OnHwSetBatteryEjectModeResult);
            }
            else
            {
                OnHwSetBatteryEjectModeResult(ConditionCodes.NoHardwareInterface);
            }
        }

        /// <summary>
        /// IsEjectMode flips only on Success. Any other code shows an error overlay and leaves the
        /// mode unchanged; in both cases the command is re-enabled.
        /// </summary>
        private void OnHwSetBatteryEjectModeResult(ConditionCodes result)
        {
            if(result == ConditionCodes.Success)
            {
                IsEjectMode = !IsEjectMode;
            }
            else
            {
                new ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.SetBatteryEjectModeHandler), mInfo).Launch();
            }

            EjectCommandExecuting = false;
            OnPropertyChanged(nameof(SetBatteryEjectModeCommand));
        }

        public ICommand LaunchDetailsScreenCommand { get; }
        #endregion // Commands

        #region Public Methods

        public void SetHardwareInterface(IMainHwInterface hw)
        {
            mHwInterface = hw;
        }
        #endregion // Public Methods

        #region Private Methods
        /// <summary>
        /// Rebuilds the last known level from tool status rows. Critical wins over Low, and no
        /// battery row means Ok.
        /// </summary>
        private BatteryStatusStates DetermineBatteryStatusStateFromDb()
        {
            BatteryStatusStates state;
            bool oldBatteryChargeErrorFaultExisted = false;
            List<WcfToolStatus> statuses;
            bool statusesContainBatteryLow;
            bool statusesContainBatteryCritical;

            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();
                // With no ToolId the filter uses -1.
                statuses = new WcfToolStatusGetter(connection).FilterByToolId(mInfo.Device.ToolId ?? -1);
                statusesContainBatteryLow = statuses.Any(s => s.StatusID == (int)(ToolStatuses.BatteryLow));
                statusesContainBatteryCritical = statuses.Any(s => s.StatusID == (int)(ToolStatuses.Battery_Critical));

                if (statusesContainBatteryCritical)
                {
                    state = BatteryStatusStates.Critical;

                    // When both Critical and Low rows exist, the level is still Critical, and
                    // after the connection closes the BatteryLow status is updated with false.
                    if(statusesContainBatteryLow)
                    {
                        oldBatteryChargeErrorFaultExisted = true;
                    }
                }
                else if (statusesContainBatteryLow)
                {
                    state = BatteryStatusStates.Low;
                }
                else
                {
                    state = BatteryStatusStates.Ok;
                }
            }

            if(oldBatteryChargeErrorFaultExisted == true)
            {
                DeviceStatusHelper.UpdateDeviceStatusState(false, ToolStatuses.BatteryLow, mInfo, mInfo.Device.ToolId.Value, true, null, true);
            }

            return state;
        }

        /// <summary>
        /// AC present always yields Ok. A UPS-only setup is judged by estimated remaining minutes:
        /// under 45 is Critical, under 75 is Low. Other setups use the external pack maximum and
        /// the UPS usable percentage.
        /// </summary>
        private BatteryStatusStates DetermineBatteryStatusStateFromBatteryControlStatus(BatteryControlStatus status)
        {
            if(status.AC_Present == false)
            {
                int batteryPack_MaxCharge;
                int upsHealthPercent;
                int remainingChargeMinutes;

                if (status.Config == BatteryControlConfig.UpsBatteryOnly)
                {
                    remainingChargeMinutes = CalculateRemainingUpsBatteryPowerMinutes(status);
                    if (remainingChargeMinutes < 45)
                    {
                        return BatteryStatusStates.Critical;
                    }
                    else if (remainingChargeMinutes < 75)
                    {
                        return BatteryStatusStates.Low;
                    }
                    else
                    {
                        return BatteryStatusStates.Ok;
                    }
                }

                batteryPack_MaxCharge = status.ExternalBatteryChargeMax;
                upsHealthPercent = status.UPS_Battery?.UsableChargePercentage ?? 0;

                // Critical needs both conditions. For example, a pack maximum of 1400 with UPS at
                // 60% is not Critical. With external batteries present, 1400 < 2100 then makes it
                // Low.
                if (batteryPack_MaxCharge < 1500 && upsHealthPercent < 50)
                {
                    return BatteryStatusStates.Critical;
                }

                // Without external batteries only UPS health counts: 70% gives Low, 80% falls
                // through to Ok.
                if ((status.HasExternalBatteries && batteryPack_MaxCharge < 2100)
                    || (!status.HasExternalBatteries && upsHealthPercent < 75))
                {
                    return BatteryStatusStates.Low;
                }
            }

            return BatteryStatusStates.Ok;
        }


        /// <summary>
        /// Goes through LogStatus, which restarts the log timer, so this keeps a 15-minute cadence
        /// while the status stays quiet.
        /// </summary>
        private void OnLogTimerElapsed() => LogStatus(Status, null);

        /// <summary>
        /// Disposing the timers and nulling them leaves the later ?. calls in LogStatus and
        /// OnPowerCheckTimerElapsed as no-ops.
        /// </summary>
        public void Dispose()
        {
            Log.LogRolloverEvent -= OnLogRolloverEvent;

            if(mLogTimer != null)
            {
                mLogTimer.Dispose();
                mLogTimer = null;
            }

            if(mPowerCheckTimer != null)
            {
                mPowerCheckTimer.Dispose();
                mPowerCheckTimer = null;
            }
        }
        #endregion // Private Methods

        #region Event Handlers
        /// <summary>
        /// Writes the current status on a log rollover, so each new log file starts with a battery
        /// snapshot; this is skipped before the first reading.
        /// </summary>
        private void OnLogRolloverEvent()
        {
            if (Status != null)
            {
                LogStatus(Status, null);
            }
        }
        #endregion // Event Handlers

        #region Properties
        public BatteryStatusStates BatteryStatus => mCurrentBatteryStatusState;

        public ObservableCollectionRangeBase<BatteryDisplay> BatteryCollection { get; }
        /// <summary>
        /// When the count matches the new reading, items are replaced in place and refreshed one by
        /// one. Otherwise the list is cleared and refilled. In both paths the selected index is
        /// saved first and reassigned afterwards, which raises SelectedBattery and refreshes the
        /// error text.
        /// </summary>
        private void UpdateBatteryCollection()
        {
            if (BatteryCollection?.Count == Status?.BatteryStatuses?.Length)
            {
                int selectedBatteryIndex = mSelectedBatteryIndex;
                BatteryCollection.ModifyCollection(items =>
                {
                    for (int i = 0; i < Status.BatteryStatuses.Length; i++)
                    {
                        BatteryDisplay removedItem = items[i];
                        items[i] = Status.BatteryStatuses[i];
                        BatteryCollection.RefreshSingleItem(i, removedItem, Status.BatteryStatuses[i]);
                    }
                }, false, true);
                // The setter ignores -1, so an index of -1 stays unselected without raising
                // notifications.
                SelectedBatteryIndex = selectedBatteryIndex;
            }
            else
            {
                int selectedBatteryIndex = mSelectedBatteryIndex;
                BatteryCollection.ClearAndAddRange(Status.BatteryStatuses.ToList());
                SelectedBatteryIndex = selectedBatteryIndex;
            }

            ErrorDisplayRefresh();
        }

        /// <summary>
        /// Reads straight from Status rather than BatteryCollection, so it reflects the newest
        /// reading even between collection updates.
        /// </summary>
        public BatteryDisplay SelectedBattery
        {
            get
            {
                if (mSelectedBatteryIndex == -1)
                {
                    return null;
                }
                return Status?.BatteryStatuses?[mSelectedBatteryIndex];
            }
        }

        public int SelectedBatteryIndex
        {
            get { return mSelectedBatteryIndex; }
            // -1 is ignored, so the previous selection is kept rather than cleared.
            set
            {
                if (value == -1)
                {
                    return;
                }
                mSelectedBatteryIndex = value;
                OnPropertyChanged("SelectedBatteryIndex");
                OnPropertyChanged("SelectedBattery");
                ErrorDisplayRefresh();
            }
        }

        public string ErrorDisplay
        {
            get => mErrorDisplay;
            set
            {
                if (mErrorDisplay != value)
                {
                    mErrorDisplay = value;
                    OnPropertyChanged(nameof(ErrorDisplay));
                }
            }
        }

        /// <summary>
        /// Checked in priority order. A charge error that discharging can clear shows instructions
        /// that depend on AC. An error or power fault shows the tech support text with the branded
        /// phone resource. Anything else clears the text.
        /// </summary>
        private void ErrorDisplayRefresh()
        {
            if (SelectedBattery == null)
            {
                ErrorDisplay = null;
            }
            else if(SelectedBattery.CanClearChargeErrorByDischarging)
            {
                if(Status.AC_Present)
                {
                    ErrorDisplay = GUIStrings.BatteryChargeErrorRemoveACPower;
                }
                else
                {
                    ErrorDisplay = GUIStrings.BatteryChargeErrorRecoveryActive;
                }
            }
            else if (SelectedBattery.HasError || SelectedBattery.BatteryState.HasPowerFault())
            {
                string techSupport = mInfo.GetResource("BrandedPhone_TechSupport") as string;
                ErrorDisplay = $"{GUIStrings.ContactTechSupport} {techSupport}";
            }
            else
            {
                ErrorDisplay = null;
            }
        }

        public string EjectModeCommandString
        {
            get
            {
                // The label names the action the button will take: Cancel while in eject mode,
                // Start otherwise.
                return mIsEjectMode ? $"{GUIStrings.Cancel}: {GUIStrings.BatteryReplaceMode}" : $"{GUIStrings.Start}: {GUIStrings.BatteryReplaceMode}";
            }
        }

        public bool IsEjectMode
        {
            get
            {
                return mIsEjectMode;
            }
            set
            {
                mIsEjectMode = value;
                OnPropertyChanged("IsEjectMode");
                OnPropertyChanged("EjectModeCommandString");
            }
        }

        public bool EjectCommandExecuting
        {
            get
            {
                return mEjectCommandExecuting;
            }
            set
            {
                mEjectCommandExecuting = value;
                OnPropertyChanged("EjectCommandExecuting");
            }
        }

        /// <summary>
        /// Setting Status also rebuilds BatteryCollection and the error text, so the setter runs
        /// UI-side work on every reading.
        /// </summary>
        public BatteryControlStatus Status
        {
            get { return mStatus; }
            set
            {
                mStatus = value;
                OnPropertyChanged(nameof(Status));
                UpdateBatteryCollection();
            }
        }

        public  string SystemInfo
        {
            get => mSystemInfo;
            set
            {
                mSystemInfo = value;
                OnPropertyChanged(nameof(SystemInfo));
            }
        }
        #endregion //Properties

        /// <summary>
        /// Status is assigned before any comparison, so later steps and the timer see the new
        /// reading, while oldStatus keeps the previous one for change detection.
        /// </summary>
        public void BatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            BatteryControlStatus oldStatus = Status;
            bool significantChangeEvent = false;

            Status = newStatus;

            // The first reading creates both timers. The power check first fires after 30 s, and
            // the log timer starts inside LogStatus.
            if (oldStatus == null)
            {
                significantChangeEvent = true;
                mLogTimer = new OneShotTimer(OnLogTimerElapsed, STATUS_LOG_TIMEOUT_MSEC);
                mPowerCheckTimer = new OneShotTimer(OnPowerCheckTimerElapsed, 30000);
                mPowerCheckTimer.Start();
                LogStatus(newStatus, "INITIAL BATTERY STATUS");
            }
            else 
            {
                // On later readings only changes that HasLoggableChange reports are logged. Among
                // those, an AC transition plays the plugged-in or on-battery sound.
                bool statusChange = oldStatus.HasLoggableChange(newStatus);

                if (statusChange)
                {
                    LogStatus(newStatus, "BATTERY STATUS CHANGED");
                    significantChangeEvent = true;
                    if (newStatus.AC_Present != oldStatus.AC_Present)
                    {
                        if(newStatus.AC_Present)
                        {
                            mInfo.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.PluggedInBattery));
                        }
                        else
                        {
                            mInfo.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.PoweredByBattery));
                        }
                    }
                }
            }

            BatteryStatusStates oldState = mCurrentBatteryStatusState;
            // Level changes are written as a swap of tool status lists, old to new. For example,
            // Low to Critical replaces BatteryLow with Battery_Critical, and Critical to Ok passes
            // null for the new list.
            BatteryStatusStates newState = DetermineBatteryStatusStateFromBatteryControlStatus(Status);

            if (newState != oldState)
            {
                significantChangeEvent = true;
                Log.Write($"Updating db battery status");
                DeviceStatusHelper.Change(mInfo, mInfo.DeviceLocation.Id, mInfo.Device.ToolId, BatteryStateToToolStatusUpdate(oldState), BatteryStateToToolStatusUpdate(newState));
                mCurrentBatteryStatusState = newState;
            }

            SystemInfo = mInfo.IdAndTimeStamp();

            // Runs on every reading, not only on changes, so the grace logic sees each
            // ShutdownCheck result.
            CheckForShutdownEvent(newStatus);

            if (significantChangeEvent)
            {
                // Published once per reading when it was the first reading, a loggable change or a
                // level change.
                mInfo.EventManager.GetEvent<Events.BatteryStatusNoteableChangeEvent>().Publish(this);
            }
        }

        /// <summary>
        /// ShutdownCheck gives a nullable pair: Item1 means the shutdown condition holds, Item2
        /// selects the critical path once grace has expired. Null skips everything and leaves the
        /// grace flags as they are.
        /// </summary>
        private void CheckForShutdownEvent(BatteryControlStatus status)
        {
            var check = status?.ShutdownCheck();
            if(!(check.HasValue))
                { /* skip handling */ }
            else if(!(check.Value.Item1))
            {
                // When the condition clears, the grace state resets. If a low-battery shutdown had
                // been requested, an averted request is published once.
                mShutdownGracePending = false;
                mShutdownGraceExpired = false;
                if(mLowBatteryShutdownPending)
                {
                    mLowBatteryShutdownPending = false;
                    mInfo.EventManager.GetEvent<Events.ShutdownRequestEvent>().Publish(
                        new ShutdownRequestInfo(
                            ShutdownTypes.BatteryLowFaultAverted,
                            "BatteryStatusMonitor",
                            false,
                            null));
                }
            }
            else if (!mShutdownGraceExpired)
            {
                if(!mShutdownGracePending)
                {
                    Log.Write(Log.Type.WARNING, $"Pending battery shutdown grace period beginning");
                    // This call comes before mShutdownGracePending is set, so the handler does not
                    // expire grace at once. It restarts the timer, and the next tick ends the
                    // grace period after the interval it just chose (30 to 180 s).
                    OnPowerCheckTimerElapsed(); // Check immediately when grace starts rather than waiting for next timer
                    mShutdownGracePending = true;
                }
            }
            else if (check.Value.Item2)
            {
                // Unlike the low-charge path this has no latch, so a request is published on every
                // reading while the condition and Item2 hold.
                mInfo.EventManager.GetEvent<Events.ShutdownRequestEvent>().Publish(
                    new ShutdownRequestInfo(
                        ShutdownTypes.BatteryCriticalFault,
                        "BatteryStatusMonitor",
                        false,
                        null));
            }
            // If the last check is false then the first check must be true and the grace period must have expired
            else
            {
                // Published once per episode. Only a cleared condition resets the latch.
                if(!mLowBatteryShutdownPending)
                {
                    mLowBatteryShutdownPending = true;
                    mInfo.EventManager.GetEvent<Events.ShutdownRequestEvent>().Publish(
                        new ShutdownRequestInfo(
                            ShutdownTypes.BatteryChargeLow,
                            "BatteryStatusMonitor",
                            false,
                            null));
                }
            }
        }

        /// <summary>
        /// Ok maps to null, meaning no tool status entry. Warning shares Low's value, so the switch
        /// covers every named member; other cast values throw.
        /// </summary>
        private List<ToolStatuses> BatteryStateToToolStatusUpdate(BatteryStatusStates state)
        {
            switch (state)
            {
                case BatteryStatusStates.Critical:
                    return new List<ToolStatuses> { ToolStatuses.Battery_Critical };
                case BatteryStatusStates.Low:
                    return new List<ToolStatuses> { ToolStatuses.BatteryLow };
                case BatteryStatusStates.Ok:
                    return null;
            }
            throw new NotImplementedException(state.ToString());
        }

        /// <summary>
        /// The logger, slot reporting and device updater run in this order, with the log timer
        /// paused so a timer tick cannot duplicate an entry written here.
        /// </summary>
        private void LogStatus(BatteryControlStatus statusToLog, string eventDescription)
        {
            // Stop the timer so we don't log it twice in quick succession
            mLogTimer?.Stop();
            Log.Write(statusToLog.LogInfo(eventDescription));
            ReportBatteryChanges(statusToLog.BatteryStatuses);
            new BatteryStatusDeviceUpdater(statusToLog, mInfo.EventInfo).ManageUpdate(new LogInfo(mInfo.DbConnectionString, -1, DateTime.UtcNow), mInfo.EventManager);
            // Restart the timer
            mLogTimer?.Start();
        }

        /// <summary>
        /// Reports the battery powerfaults, errors and validation violations to the Eventlog and the dashboard.
        /// </summary>
        /// <param name="batteries"></param>
        private void ReportBatteryChanges(BatteryDisplay[] batteries)
        {
            // pf -> powerfault
            List<BatteryDisplay> powerFaults = 
                batteries
                    .Where(b => b.ShowInUserDisplay && (b.HasError || b.BatteryState.HasPowerFault()))
                    .ToList();

            // Sets or clears Battery_PowerFault from the displayed batteries that have an error or
            // power fault. The detail lists one line per battery, for example "UPS1: <state>" for
            // a UPS slot and "3: <state>" for slot 3.
            DeviceStatusHelper.UpdateDeviceStatusState(
                powerFaults.Any(),
                ToolStatuses.Battery_PowerFault,
                mInfo,
                mInfo.Device.ToolId.Value,
                false,
                string.Join(Environment.NewLine, powerFaults.Select(b => $"{(b.UpsSlot ? "UPS" : null)}{b.Slot}: {b.BatteryStateDisplay}")),
                true);

            // Seeds the slot history once from stored batteries without data errors, so the first
            // live comparison can detect swaps or removals since the last run.
            if (mBatterySlotEventInfoDictionary == null)
            {
                List<BatteryDisplay> dbBatteries;
                using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    connection.Open();
                    dbBatteries =
                        new WcfBatteryGetter(connection).GetAll()
                            .Select(b => b.Clone<BatteryDisplay>()).Where(b => b.HasDataError == false).ToList();
                }

                mBatterySlotEventInfoDictionary = new Dictionary<(int, bool), BatterySlotEventInfo>();
                foreach (var battery in dbBatteries)
                {
                    mBatterySlotEventInfoDictionary.Add(GetSlotKey(battery), new BatterySlotEventInfo(battery));
                }
            }

            var logs = new List<WcfEventLog>();
            // pf -> powerfault
            var powerFaultEvent = new List<(bool IsUpsBattery, int BatterySlot, BatterySlotEventInfo info)>();
            int batteryErrorReportMinimumPeriod_Hours = 170; // Approx one week
            foreach (var battery in batteries)
            {
                // A slot not seen before gets an empty entry, so wasPresent is false and a present
                // battery logs as inserted.
                if (!mBatterySlotEventInfoDictionary.TryGetValue(GetSlotKey(battery), out var slotInfo))
                {
                    slotInfo = new BatterySlotEventInfo(null);
                    mBatterySlotEventInfoDictionary.Add(GetSlotKey(battery), slotInfo);
                }

                var wasPresent = slotInfo.Battery?.BatteryState.IsBatteryPresent() ?? false;
                var isPresent = battery.BatteryState.IsBatteryPresent();
                // A battery counts as valid only when present without a data error.
                var wasValid = wasPresent && !slotInfo.Battery.HasDataError;
                var isValid = isPresent && !battery.HasDataError;

                if (isPresent && !isValid)
                {
                    Log.Write(Log.Type.WARNING, $"\r\nBattery Validation Errors:\r\n{string.Join(Environment.NewLine, WcfBatteryValidator.Validate(battery).Select(e => "- " + e.ToDisplayString()))}\r\n");
                }

                // Setup for custody transfer
                // Prior to Psi 3.0, custody transfer logs were designed to ignore issues with reading the serial number, but
                // custody transfer verification now depends on those logs to detect discrepancies

                var prevSN = slotInfo.LastValidSerialNumber;

                // If battery is present and valid, use current serial number, else use the last serial number stored in dictionary
                // If no invalid serialnumbers are found, the event logs will not use the question mark suffix
                var sn = isValid ? battery.SerialNumber : slotInfo.LastValidSerialNumber;

                // isSnMismatch is true if serial number has been initialized and non null, enough errors for this to be checked were not found and the serial numbers are not equal
                var isSerialNumberMismatch = sn != null && prevSN != null && !sn.Equals(prevSN);

                // A different valid serial in the same slot means a swap. Clearing the timestamps
                // lets the new battery's errors be reported at once rather than waiting out the
                // previous battery's throttle.
                if (isSerialNumberMismatch)
                {
                    slotInfo.ChargeErr = default;
                    slotInfo.FailedErr = default;
                    slotInfo.DataInvalid = default;
                }

                // If battery has self-detached, report that
                if (wasPresent && (!isPresent || isSerialNumberMismatch))
                {
                    string batterySerialNumber;

                    if (wasValid)
                    {
                        batterySerialNumber = slotInfo.Battery.SerialNumber;
                    }
                    else
                    {
                        batterySerialNumber = "ERROR";
                    }

                    logs.Add(BatteryLogBuilder.Ejected(null, batterySerialNumber, battery.Slot, battery.UpsSlot, mInfo.EventInfo));
                }

                // If battery has been inserted, report that
                if (isPresent && (!wasPresent || isSerialNumberMismatch))
                {
                    string batterySerialNumber;

                    if (isValid)
                    {
                        batterySerialNumber = battery.SerialNumber;
                    }
                    else
                    {
                        batterySerialNumber = "ERROR";
                    }

                    logs.Add(BatteryLogBuilder.Inserted(null, batterySerialNumber, battery.Slot, battery.UpsSlot, mInfo.EventInfo));
                }

                // Serial Numbers are ambiguous for invalid logs and don't need the question mark suffix added after pickup from BatteryDisplay or SlotInfo.
                string serialNumber = "ERROR";

                // Error logs use the current serial when valid, otherwise the previous valid
                // serial with "?", otherwise "ERROR".
                if (isValid)
                {
                    serialNumber = battery.SerialNumber;
                }
                else if (wasPresent && wasValid)
                {
                    serialNumber = slotInfo.Battery.SerialNumber + "?"; // '?' used as flag for Archive delta reader.
                }

                // Power faults are gathered across all slots and logged as one combined event
                // after the loop.
                if (battery.BatteryState.HasPowerFault()
                    && battery.ShowInUserDisplay)
                {
                    powerFaultEvent.Add((battery.UpsSlot, battery.Slot, slotInfo));
                }

                // Each error kind is logged at most once per 170 hours per slot. For example, a
                // charge error logged at hour 0 is skipped at hour 169 and logged again at hour
                // 170 if still present.
                if (isPresent)
                {
                    //Check for charge errors that should be logged
                    if (slotInfo.ChargeErr == null ||
                        (DateTime.UtcNow - slotInfo.ChargeErr.Value).TotalHours >= batteryErrorReportMinimumPeriod_Hours)
                    {
                        // A charge error is not logged while the battery also has a failed error,
                        // which has its own log below.
                        if (battery.HasChargeError && !battery.HasFailedError)
                        {
                            logs.Add(BatteryLogBuilder.BatteryChargeError(null, serialNumber, battery.Slot, battery.UpsSlot, mInfo.EventInfo));
                            slotInfo.ChargeErr = DateTime.UtcNow;
                        }
                    }

                    //Check for failed battery errors that should be logged
                    if (slotInfo.FailedErr == null ||
                        (DateTime.UtcNow - slotInfo.FailedErr.Value).TotalHours >= batteryErrorReportMinimumPeriod_Hours)
                    {
                        if (battery.HasFailedError)
                        {
                            logs.Add(BatteryLogBuilder.BatteryFailedError(null, serialNumber, battery.Slot, battery.UpsSlot, mInfo.EventInfo));
                            slotInfo.FailedErr = DateTime.UtcNow;
                        }
                    }

                    //Check for invalid battery data that should be logged
                    if (slotInfo.DataInvalid == null ||
                        (DateTime.UtcNow - slotInfo.DataInvalid.Value).TotalHours >= batteryErrorReportMinimumPeriod_Hours)
                    {
                        if (battery.HasDataError)
                        {
                            logs.Add(BatteryLogBuilder.DataInvalid(null, serialNumber, battery.Slot, battery.UpsSlot, mInfo.EventInfo));
                            slotInfo.DataInvalid = DateTime.UtcNow;
                        }
                    }
                }

                // Saves this reading as the slot's previous state, which also updates
                // LastValidSerialNumber when its serial validates.
                slotInfo.Battery = battery.Clone<BatteryDisplay>();
            }

            //Log power fault errors that should be logged
            if (powerFaultEvent.Count != 0)
            {
                //Only log a powerfault error event if at least one battery still meets the power fault requirements.
                var logPowerFaultError = 
                    powerFaultEvent.Any(pf =>
                        !pf.info.PwrFault.HasValue ||
                        (DateTime.UtcNow - pf.info.PwrFault.Value).TotalHours >= batteryErrorReportMinimumPeriod_Hours);

                if (logPowerFaultError)
                {
                    logs.Add(
                        BatteryLogBuilder.BatteryPowerFaultError(
                            null,
                            powerFaultEvent.Select(pf => (pf.Item1, pf.Item2)).ToList(),
                            mInfo.EventInfo));

                    powerFaultEvent.ForEach(pf => pf.info.PwrFault = DateTime.UtcNow);
                }
            }

            // Event logs from all slots are saved together in one call, and only when at least one
            // was produced.
            if (logs.Count != 0)
            {
                mInfo.SaveEventLogsToDatabase(logs);
            }
        }

        /// <summary>
        /// The UPS flag is part of the key, so slot 1 and UPS slot 1 have separate histories.
        /// </summary>
        internal static (int BatterySlot, bool IsUpsBattery) GetSlotKey(WcfBattery battery)
        {
            return (battery.Slot, battery.UpsSlot);
        }

        #region Inner Classes
        /// <summary>
        /// Holds one slot's previous reading and the last time each error kind was logged, which
        /// drives the 170-hour throttle.
        /// </summary>
        private class BatterySlotEventInfo
        {
            private BatteryDisplay mBattery;

            public BatterySlotEventInfo(BatteryDisplay battery)
            {
                Battery = battery;
            }

            public BatteryDisplay Battery
            {
                get => mBattery;
                // LastValidSerialNumber changes only when the validator returns null for the
                // serial, so an unreadable serial keeps the last good one.
                set
                {
                    mBattery = value;
                    if(WcfBatteryValidator.ValidateSerialNumber(Battery?.SerialNumber) == null)
                    {
                        LastValidSerialNumber = Battery.SerialNumber;
                    }
                }
            }

            public string LastValidSerialNumber { get; private set; }
            public DateTime? ChargeErr { get; set; }
            public DateTime? FailedErr { get; set; }
            public DateTime? PwrFault { get; set; }
            public DateTime? DataInvalid { get; set; }
        }

        #endregion
        #region BatteryStatusStates - Our single basis for overall battery status
        /// <summary>
        /// Warning is an alias with Low's value, so it compares equal to Low everywhere.
        /// </summary>
        public enum BatteryStatusStates
        {
            Ok,
            Low,
            Critical,
            Warning = Low
        }
        #endregion
        #region UPS Stuff

        /// <summary>
        /// Starts at the maximum, so the first qualifying tick goes past it and plays the unplug
        /// prompt at once.
        /// </summary>
        private int mSecondsSinceLastUnplugACPowerPrompt = UNPLUG_AC_POWER_MAX_DELAY_SECONDS;
        private const int UNPLUG_AC_POWER_MAX_DELAY_SECONDS = 30 * 60; // 1800

        /// <summary>
        /// Picks the next interval from the setup and charge, plays prompts, and ends a pending
        /// grace period. Exceptions are logged and the finally block always restarts the timer, so
        /// checks continue after a failure.
        /// </summary>
        private void OnPowerCheckTimerElapsed()
        {
            mPowerCheckTimer?.Stop();
            int timerExpirationSeconds = POWER_CHECK_TIMEOUT_MINIMUM_SEC;

            try
            {
                if (Status == null)
                {
                    Log.Write(Log.Type.WARNING, "Status unexpectedly NULL ... skipping all handling");
                }
                else
                {
                    // Grace started on an earlier call, so reaching here means one full interval
                    // has passed. Setting expired before re-running the check lets it publish a
                    // shutdown.
                    if (mShutdownGracePending)
                    {
                        mShutdownGraceExpired = true;
                        Log.Write(Log.Type.WARNING, $"Pending battery shutdown grace period expired");
                        CheckForShutdownEvent(Status);
                    }

                    if(Status.AC_Present == false)
                    {
                        if (Status.Config == BatteryControlConfig.UpsBatteryOnly)
                        {
                            // UPS-only intervals are 120 s at Low, 60 s at Critical and the 30 s
                            // default at Ok. The buzzer sounds on every tick that is not Ok.
                            if (mCurrentBatteryStatusState == BatteryStatusStates.Low)
                            {
                                timerExpirationSeconds = 120;
                            }
                            else if (mCurrentBatteryStatusState == BatteryStatusStates.Critical)
                            {
                                timerExpirationSeconds = 60;
                            }
                            if (mCurrentBatteryStatusState != BatteryStatusStates.Ok)
                            {
                                mInfo.EventManager.GetEvent<Events.BuzzerRequestEvent>().Publish(BuzzCode.BatteryRemaining);
                            }
                        }
                        else if (Status.Config == BatteryControlConfig.UpsWithSingleOccBatt)
                        {
                            if (!Status.CanClearUpsChargeErrorByDischarging())
                            {
                                mInfo.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.RemoveACPowerNow));
                            }

                            int chargePercentage = Status.UPS_Battery.ChargePercentage;

                            // For a UPS with a single battery, a lower charge means checks come
                            // more often. For example, 55% gives 60 s and 75% gives 180 s.
                            if (chargePercentage < 50)
                            {
                                timerExpirationSeconds = POWER_CHECK_TIMEOUT_MINIMUM_SEC;
                            }
                            else if (chargePercentage < 60)
                            {
                                timerExpirationSeconds = 60;
                            }
                            else if (chargePercentage < 70)
                            {
                                timerExpirationSeconds = 2 * 60;
                            }
                            else
                            {
                                timerExpirationSeconds = 3 * 60;
                            }
                        }
                        else if (Status.Config != BatteryControlConfig.None)
                        {
                            int batteryChargeMax = Status.ExternalBatteryChargeMax;

                            // Below 2100 the tech support prompt plays on each tick unless the
                            // charge error is recoverable. Below 1500 the next check comes in 60
                            // s, otherwise in 120 s.
                            if (batteryChargeMax < 2100)
                            {
                                if (!Status.BatteryHasRecoverableChargeError) // If it doesn't have a recoverable charge error, then it's qualified for technical support :(
                                {
                                    mInfo.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.ContactTechnicalSupport, null));
                                }

                                if (batteryChargeMax < 1500)
                                {
                                    timerExpirationSeconds = 1 * 60;
                                }
                                else
                                {
                                    timerExpirationSeconds = 2 * 60;
                                }
                            }
                        }
                    }

                    // With AC present no branch above runs, so ticks are 30 s and the counter
                    // grows 30 per tick. From a reset value of 30, it passes 1800 after 60 more
                    // ticks, so the prompt repeats about every 30 minutes.
                    if(Status.AC_Present && Status.ExternalBatteryHasRecoverableChargeError)
                    {
                        mSecondsSinceLastUnplugACPowerPrompt += timerExpirationSeconds;
                        if(mSecondsSinceLastUnplugACPowerPrompt > UNPLUG_AC_POWER_MAX_DELAY_SECONDS)
                        {
                            mInfo.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.UnplugAC));
                            mSecondsSinceLastUnplugACPowerPrompt = timerExpirationSeconds;
                        }
                    }
                    else
                    {
                        // Any other state resets the counter to the maximum, so the prompt plays
                        // on the first tick when the condition returns.
                        mSecondsSinceLastUnplugACPowerPrompt = UNPLUG_AC_POWER_MAX_DELAY_SECONDS;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                mPowerCheckTimer?.Start(timerExpirationSeconds * 1000);
            }
        }

        /// <summary>
        /// Scales the average UPS charge percentage to minutes and truncates. For example, 7% gives
        /// (int)70.9 = 70 minutes, which the level check rates Low (45 ≤ 70 &lt; 75).
        /// </summary>
        public static int CalculateRemainingUpsBatteryPowerMinutes(BatteryControlStatus status)
        {
            return (int)(CalculateRemainingBatteryPercentage(status) * 10.13513513513); // 45 / 4.440740740740 = 10.13513513513
        }

        /// <summary>
        /// Averages usable charge over present UPS-slot batteries only. With none present the
        /// result is 0, which the level check rates Critical when on battery.
        /// </summary>
        public static double CalculateRemainingBatteryPercentage(BatteryControlStatus status)
        {
            List<BatteryDisplay> batteries = status.BatteryStatuses.Where(b => b.UpsSlot && b.BatteryIsPresent).ToList();

            if (batteries.Count > 0)
            {
                return batteries.Sum(b => b.UsableChargePercentage) / batteries.Count;
            }

            return 0;
        }
        #endregion UPS Stuff
    }
}
