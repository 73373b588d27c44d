/*
 * Runs the lock board diagnostics overlay. It shows the lock state and lets the user edit the lock
 * and unlock delays, save them to the database, send them to the board, lock or unlock, start a
 * cycle test and switch on periodic audio feedback. Hardware traffic is one chain of calls:
 * DetermineNextCommand sends at most one command, and that command's response handler calls
 * DetermineNextCommand again. User commands only set the pending fields (mPendingSetStateCommand,
 * mIsPendingSendDelayCommand, mCycleTestActive, mIsPendingClose). The next pass picks these up in
 * a fixed priority, and a lock state query fills any idle pass.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;
using Common;
using Common.Timers;
using PeriodicTimer = Common.Timers.PeriodicTimer; // System.Threading has a PeriodicTimer on .NET 6+
using Database;
using Database.Update;
using GuiShared.Device.Hardware.Commands;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared.ViewModels;
using ToolControlHardware.Communication;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared.Device.Hardware.LockDiagnostics
{
    public class LockBoardLockDiagnosticsVM : AbstractStandardDeviceOverlayBaseVM
    {
        #region Member Variables

        /// <summary>
        /// Step that each increase or decrease command adds or subtracts. The increase and decrease
        /// commands stay enabled only while the stepped value passes DelayIsValid, so 32500 cannot
        /// go up (33000) and 500 cannot go down (0).
        /// </summary>
        private const int DELAY_TIME_CHANGE_INCREMENT = 500;
        /// <summary>
        /// Interval given to the audio timer; each tick plays one sound for the current lock state.
        /// </summary>
        private const int AUDIO_INTERVAL_MILLISECONDS = 2000;

        /// <summary>
        /// Direction of the last queued manual move, read back in OnSetSystemModeCommandResponse to
        /// pick the status location.
        /// </summary>
        private bool mLastCommandWasUnlock = false;
        /// <summary>
        /// Delays edited but not yet saved to the database; this gates the Save and Clear commands
        /// and the unsaved-changes prompt on cancel.
        /// </summary>
        private bool mIsChanged = false;
        /// <summary>
        /// The delays held here may differ from the board's. It is cleared only by a successful
        /// SetLockDelay response, and while it is set a queued move waits behind a delay send.
        /// </summary>
        private bool mUnsentChanges = false;
        /// <summary>
        /// True from queueing a manual move until its response arrives; the lock, unlock and cycle
        /// test commands are disabled while it is set.
        /// </summary>
        private bool mLockStateCommandInProcess = false;
        private string mStatus = GUIStrings.NotAvailable;
        private bool mIsStatusError = false;
        private bool mAudioFeedbackIsEnabled = false;
        private bool mCycleTestActive = false;
        private PeriodicTimer mAudioRefreshTimer;
        /// <summary>
        /// Move command waiting for the next pass. It is not sent while UnsentChanges is true.
        /// </summary>
        private IHardwareCommandProvider mPendingSetStateCommand = null;
        /// <summary>
        /// Set by a successful save so the next pass sends the delays to the board.
        /// </summary>
        private bool mIsPendingSendDelayCommand = false;
        /// <summary>
        /// Close requested. It takes effect on a later pass, right away if a status error is
        /// showing, otherwise once no other work is pending.
        /// </summary>
        private bool mIsPendingClose = false;
        private IHardwareCommandProvider mLastCommandSent = null;
        /// <summary>
        /// Chooses between SetSystemModeCommand and MoveBoxLockCommand in GetCommandToMoveLock, for
        /// both manual moves and cycle test moves.
        /// </summary>
        private readonly bool mUseSetSystemModeCommandsToMoveLock;
        private readonly bool mLockInterfaceAvailable;
        private int mLockDelayTime;
        private int mUnlockDelayTime;
        private bool mLockStateIsLocked;
        private ConditionInfo mStatusInfo;
        private readonly IHardwareCommandExecuter mLockInterface;
        private readonly IDeviceInfoBase mDeviceInfo;
        private readonly Action<object> mCallback;
        private EDC_LockBoardLockDiagnosticsVM mEmbeddedDisplayController;

        #endregion

        #region Commands

        public ICommand LockDelayIncreaseCommand { get; }
        public ICommand LockDelayDecreaseCommand { get; }
        public ICommand UnlockDelayIncreaseCommand { get; }
        public ICommand UnlockDelayDecreaseCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand SendUnlockRequestCommand { get; }
        public ICommand SendLockRequestCommand { get; }
        public ICommand ToggleAudioFeedbackCommand { get; }
        public ICommand LaunchCycleTestCommand { get; }

        #endregion

        #region Properties

        public int LockDelayTime
        {
            get => mLockDelayTime;
            set
            {
                mLockDelayTime = value;
                OnPropertyChanged(nameof(LockDelayTime));
            }
        }

        public int UnlockDelayTime
        {
            get => mUnlockDelayTime;
            set
            {
                mUnlockDelayTime = value;
                OnPropertyChanged(nameof(UnlockDelayTime));
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value really changes.
        /// </summary>
        public override bool IsChanged
        {
            get => mIsChanged;
            set
            {
                if (mIsChanged != value)
                {
                    mIsChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        public bool UnsentChanges
        {
            get => mUnsentChanges;
            set
            {
                mUnsentChanges = value;
                OnPropertyChanged(nameof(UnsentChanges));
            }
        }

        /// <summary>
        /// Refreshes every command's CanExecute, because the lock, unlock and cycle test commands
        /// are gated on this value.
        /// </summary>
        public bool LockStateCommandInProcess
        {
            get => mLockStateCommandInProcess;
            set
            {
                mLockStateCommandInProcess = value;
                OnPropertyChanged(nameof(LockStateCommandInProcess));
                Info.CommandFactory.RefreshCommandCanExecute();
            }
        }

        /// <summary>
        /// Also overwrites Status with the Locked or Unlocked text, so any text set earlier through
        /// Status is replaced on the next successful query.
        /// </summary>
        public bool LockStateIsLocked
        {
            get => mLockStateIsLocked;
            set
            {
                mLockStateIsLocked = value;
                Status = mLockStateIsLocked ? GUIStrings.Locked : GUIStrings.Unlocked;
                OnPropertyChanged(nameof(LockStateIsLocked));
            }
        }

        public string Status
        {
            get => mStatus;
            set
            {
                mStatus = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Also raises StatusDevInfo, which is derived from this value.
        /// </summary>
        public ConditionInfo StatusInfo
        {
            get => mStatusInfo;
            set
            {
                mStatusInfo = value;
                OnPropertyChanged(nameof(StatusInfo));
                OnPropertyChanged(nameof(StatusDevInfo));
            }
        }

        public string StatusDevInfo => StatusInfo?.DevInfo();

        public bool IsStatusError
        {
            get => mIsStatusError;
            set
            {
                mIsStatusError = value;
                OnPropertyChanged(nameof(IsStatusError));
            }
        }

        /// <summary>
        /// Starts or stops the audio timer together with the flag; the timer callback also checks
        /// the flag.
        /// </summary>
        public bool AudioFeedbackIsEnabled
        {
            get => mAudioFeedbackIsEnabled;
            set
            {
                mAudioFeedbackIsEnabled = value;
                OnPropertyChanged(nameof(AudioFeedbackIsEnabled));
                if (value)
                {
                    mAudioRefreshTimer.Start();
                }
                else
                {
                    mAudioRefreshTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Recomputed on each read; DetermineNextCommand raises PropertyChanged for it before a
        /// move or a delay send that a move is waiting on.
        /// </summary>
        public string Footer => Info.IdAndTimeStamp();

        #endregion

        #region Constructor

        /// <summary>
        /// Gives LockBoardNotFound when no lock interface is supplied and NoError otherwise, both
        /// at the launching location.
        /// </summary>
        public static ConditionInfo PreConditionCheck(IHardwareCommandExecuter lockInterface)
        {
            if (lockInterface == null)
            {
                return new ConditionInfo(ConditionCodes.LockBoardNotFound, ConditionLocations.GUILaunchingLockBoardDiagnostics);
            }
            else
            {
                return new ConditionInfo(ConditionCodes.NoError, ConditionLocations.GUILaunchingLockBoardDiagnostics);
            }
        }

        /// <summary>
        /// Switches the device into Diagnostics operating mode (OnFinished switches it back to
        /// Normal) and loads the delays from the in-memory device parameters. It then builds the
        /// commands and ends by calling DetermineNextCommand, which waits 250 ms on the calling
        /// thread and then sends the first lock state query.
        /// </summary>
        public LockBoardLockDiagnosticsVM(IDeviceInfoBase info, IHardwareCommandExecuter lockInterface, string hardwareInfo, Action<object> callback, bool useSetSystemModeCommandToMoveLock = true) : base(GUIStrings.Diagnostics + ": " + GUIStrings.LockBoard + "\n" + hardwareInfo, info, HelpMenuKey.Off, false)
        {
            Log.Write("Launching lock diagnostics");
            mCallback = callback;
            Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
            mDeviceInfo = info;
            mLockInterface = lockInterface;
            mUseSetSystemModeCommandsToMoveLock = useSetSystemModeCommandToMoveLock;
            mLockInterfaceAvailable = mLockInterface != null;

            ReloadDelayTimes();

            // Each Create call passes an execute action, a selector for a property of this view
            // model and a test on that property's value. Save and Clear follow IsChanged this way.
            SaveCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, bool>(x => SaveCommandExecute(), this, x => x.IsChanged, y => y, ConditionLocations.GUILockBoardDiagnosticsSaveButton, HandlerType.DisplayOverlay_Background);
            ClearCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, bool>(x => ClearCommandExecute(), this, x => x.IsChanged, y => y, ConditionLocations.GUILockBoardDiagnosticsClearButton, HandlerType.DisplayOverlay_Background);

            // The test checks the delay as it would be after the step; for example, with
            // UnlockDelayTime at 200 the decrease test checks -300, which fails.
            UnlockDelayIncreaseCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, int>(x => UnlockDelayIncreaseCommandExecute(), this, x => x.UnlockDelayTime, y => DelayIsValid(y + DELAY_TIME_CHANGE_INCREMENT), ConditionLocations.GUILockBoardDiagnosticsUnlockIncrementButton, HandlerType.DisplayOverlay_Background);
            LockDelayIncreaseCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, int>(x => LockDelayIncreaseCommandExecute(), this, x => x.LockDelayTime, y => DelayIsValid(y + DELAY_TIME_CHANGE_INCREMENT), ConditionLocations.GUILockBoardDiagnosticsLockIncrementButton, HandlerType.DisplayOverlay_Background);
            UnlockDelayDecreaseCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, int>(x => UnlockDelayDecreaseCommandExecute(), this, x => x.UnlockDelayTime, y => DelayIsValid(y - DELAY_TIME_CHANGE_INCREMENT), ConditionLocations.GUILockBoardDiagnosticsUnlockDecrementButton, HandlerType.DisplayOverlay_Background);
            LockDelayDecreaseCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, int>(x => LockDelayDecreaseCommandExecute(), this, x => x.LockDelayTime, y => DelayIsValid(y - DELAY_TIME_CHANGE_INCREMENT), ConditionLocations.GUILockBoardDiagnosticsLockDecrementButton, HandlerType.DisplayOverlay_Background);

            // Lock, unlock and cycle test are allowed only while no manual move is in process.
            SendUnlockRequestCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, bool>(x => SendUnlockRequestCommandExecute(), this, x => x.LockStateCommandInProcess, y => !y, ConditionLocations.GUILockBoardDiagnosticsUnlockButton, HandlerType.DisplayOverlay_Background);
            SendLockRequestCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, bool>(x => SendLockRequestCommandExecute(), this, x => x.LockStateCommandInProcess, y => !y, ConditionLocations.GUILockBoardDiagnosticsLockButton, HandlerType.DisplayOverlay_Background);

            LaunchCycleTestCommand = info.CommandFactory.Create<LockBoardLockDiagnosticsVM, bool>(x => LaunchCycleTestCommandExecute(), this, x => x.LockStateCommandInProcess, y => !y, ConditionLocations.GUILockBoardDiagnosticsLockButton, HandlerType.DisplayOverlay_Background);

            ToggleAudioFeedbackCommand = info.CommandFactory.Create(x => ToggleAudioFeedbackCommandExecute(), ConditionLocations.GUILockBoardDiagnosticsAudioButton, HandlerType.DisplayOverlay_Background, false);

            // Created stopped; AudioFeedbackIsEnabled starts it.
            mAudioRefreshTimer = new PeriodicTimer(OnAudioRefreshTimerElapsed, AUDIO_INTERVAL_MILLISECONDS);

            DetermineNextCommand();
        }

        public override void Activate()
        {
            // The embedded display controller is created only for devices that have an embedded
            // display; Dispose releases it.
            if (mDeviceInfo.EmbeddedDisplay != null)
            {
                mEmbeddedDisplayController = new EDC_LockBoardLockDiagnosticsVM(mDeviceInfo, this);
            }

            base.Activate();
        }

        /// <summary>
        /// Plays one sound per tick, chosen from the last lock state read from the board.
        /// </summary>
        private void OnAudioRefreshTimerElapsed()
        {
            if (AudioFeedbackIsEnabled)
            {
                if (LockStateIsLocked)
                {
                    Info.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AudioFeedback1, "Locked", SoundInfo.PlayOptions.Once));
                }
                else
                {
                    Info.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AudioFeedback2, "Unlocked", SoundInfo.PlayOptions.Once));
                }
            }
        }

        #endregion

        #region New Command Checks

        /// <summary>
        /// Each pass waits 250 ms and then does one thing, in this priority: close on error, cycle
        /// test, delay send, queued move, close, otherwise a lock state query. Every send's
        /// response handler comes back here. Example: Save then Lock pressed during a query. The
        /// query response sends the delays, their successful response clears UnsentChanges and
        /// sends the move, and the move's response resumes querying.
        /// </summary>
        private void DetermineNextCommand()
        {
            Thread.Sleep(250);
            // With an error showing, a requested close happens even if other work is pending, with
            // a warning when the delays may not have reached the board.
            if (IsStatusError && mIsPendingClose)
            {
                if (UnsentChanges)
                {
                    new MessageOverlayVM(GUIStrings.UnsavedChangesFailedWarning, Info).Launch();
                }
                Log.Write(Log.Type.Info, "Closing window with status error");
                CloseWindow();
            }
            else if (mCycleTestActive)
            {
                // Without an interface the flag is dropped and the pass starts again at the next
                // priority.
                if (mLockInterfaceAvailable)
                {
                    // The cycle test overlay drives the board through the two callbacks; this
                    // chain stays idle until OnCycleTestClosed restarts it.
                    new LockCycleTestVM(mDeviceInfo, GetSensorStateForCycleTest, MoveLockForCycleTest, OnCycleTestClosed).Launch();
                }
                else
                {
                    mCycleTestActive = false;
                    DetermineNextCommand();
                }
            }
            else if (mIsPendingSendDelayCommand)
            {
                mIsPendingSendDelayCommand = false;
                SendDelayTimesToHardware();
            }
            else if (mPendingSetStateCommand != null)
            {
                // Delays are sent ahead of the move, and the move stays pending. If that send
                // fails, UnsentChanges stays true, so the next pass tries the delays again before
                // the move.
                if (UnsentChanges)
                {
                    SendDelayTimesToHardware();
                    OnPropertyChanged(nameof(Footer));
                }
                else
                {
                    // The pending field is cleared before sending, so the response's pass does not
                    // send the move twice.
                    IHardwareCommandProvider command = mPendingSetStateCommand;
                    mPendingSetStateCommand = null;
                    OnPropertyChanged(nameof(Footer));
                    SendCommandToHardware(command);
                }
            }
            else if (mIsPendingClose)
            {
                Log.Write("Closing window");
                CloseWindow();
            }
            else
            {
                // Idle work: this query's response calls back here, which keeps the lock state
                // refreshed every 250 ms plus the round trip.
                SendLockQueryRequest();
            }
        }

        /// <summary>
        /// Releases the timer and display controller, then runs OnFinished, which restores Normal
        /// mode and calls the caller's callback.
        /// </summary>
        private void CloseWindow()
        {
            Dispose();
            OnFinished();
        }

        /// <summary>
        /// Each field is nulled after disposal, so a second call does nothing.
        /// </summary>
        private void Dispose()
        {
            if (mAudioRefreshTimer != null)
            {
                mAudioRefreshTimer.Dispose();
                mAudioRefreshTimer = null;
            }

            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }
        }

        #endregion

        #region Helpers

        private bool DelayIsValid(int delay)
        {
            // Range is 100 to 32767 inclusive; 32767 is short.MaxValue.
            return delay <= 32767 && delay >= 100;
        }

        /// <summary>
        /// Records the command for UpdateStatus's log line; with no interface nothing is sent or
        /// recorded.
        /// </summary>
        private void SendCommandToHardware(IHardwareCommandProvider command)
        {
            if (mLockInterface != null)
            {
                mLastCommandSent = command;
                mLockInterface.SendCommandToDevice(command);
            }
        }

        #endregion

        #region Commands

        private void ToggleAudioFeedbackCommandExecute()
        {
            AudioFeedbackIsEnabled = !AudioFeedbackIsEnabled;
            Log.Write($"User input: {nameof(AudioFeedbackIsEnabled)} set to {AudioFeedbackIsEnabled}");
        }

        /// <summary>
        /// Cycle test sensor read: sends a query whose response is passed on as a ConditionCodes
        /// value with the locked flag. The query's third callback argument is ignored.
        /// </summary>
        private void GetSensorStateForCycleTest(Action<ConditionCodes, bool?> callback)
        {
            mLockInterface.SendCommandToDevice(new GetLockStateCommand((x, y, z) => OnGetSensorStateForCycleTestResponse(x, y, callback)));
        }

        private void OnGetSensorStateForCycleTestResponse(CommandResults result, bool lockStateIsLocked, Action<ConditionCodes, bool?> finalCallback)
        {
            finalCallback?.Invoke(TranslateCommandResultToConditionCode(result), lockStateIsLocked);
        }

        /// <summary>
        /// Uses the same command choice as manual moves. The response goes only to the cycle test's
        /// callback, so the status and mLastCommandSent are not updated and this chain is not
        /// re-entered.
        /// </summary>
        private void MoveLockForCycleTest(bool isLocking, Action<ConditionCodes> callback)
        {
            mLockInterface.SendCommandToDevice(GetCommandToMoveLock(isLocking, r => OnMoveLockForCycleTestResponse(r, callback)));
        }

        private void OnMoveLockForCycleTestResponse(CommandResults result, Action<ConditionCodes> callback)
        {
            callback.Invoke(TranslateCommandResultToConditionCode(result));
        }

        /// <summary>
        /// Used only for cycle test results. Error and FatalError both become LockBoardError here,
        /// while CreateFailure tells them apart.
        /// </summary>
        private ConditionCodes TranslateCommandResultToConditionCode(CommandResults result)
        {
            switch (result)
            {
                case CommandResults.Success:
                    return ConditionCodes.NoError;
                case CommandResults.Timeout:
                    return ConditionCodes.LockBoardTimeout;
                case CommandResults.LockFailure:
                    return ConditionCodes.LockFailure;
                case CommandResults.Error:
                case CommandResults.FatalError:
                    return ConditionCodes.LockBoardError;
                default:
                    return ConditionCodes.UnknownThingsInCodeHatchThatShouldNotBeHuh;
            }
        }

        /// <summary>
        /// The finish type is ignored; clearing the flag lets the next pass go back to normal work.
        /// </summary>
        private void OnCycleTestClosed(OverlayFinishTypes finishType)
        {
            mCycleTestActive = false;
            DetermineNextCommand();
        }

        private void SendUnlockRequestCommandExecute()
        {
            QueueSystemModeToHardware(true);
        }

        private void SendLockRequestCommandExecute()
        {
            QueueSystemModeToHardware(false);
        }

        /// <summary>
        /// Only queues the move, which is sent on a later pass. isLocking is the inverse of unlock,
        /// so unlock=true builds an Unlock command.
        /// </summary>
        private void QueueSystemModeToHardware(bool unlock)
        {
            if (mLockInterfaceAvailable)
            {
                mLastCommandWasUnlock = unlock;
                LockStateCommandInProcess = true;
                mPendingSetStateCommand = GetCommandToMoveLock(!unlock, OnSetSystemModeCommandResponse);
            }
        }

        private IHardwareCommandProvider GetCommandToMoveLock(bool isLocking, Action<CommandResults> callback)
        {
            // SetSystemModeCommand uses the Lock or Unlock mode; otherwise MoveBoxLockCommand gets
            // the direction, the callback and 5000.
            if (mUseSetSystemModeCommandsToMoveLock)
            {
                return new SetSystemModeCommand(isLocking ? ToolControlHardware.Communication.Commands.SystemModes.Lock : ToolControlHardware.Communication.Commands.SystemModes.Unlock, callback);
            }
            else
            {
                return new MoveBoxLockCommand(isLocking, callback, 5000);
            }
        }

        /// <summary>
        /// With unsaved edits the user is asked first; otherwise the close is only flagged and
        /// happens on a later pass.
        /// </summary>
        protected override void CancelCommandExecute()
        {
            Log.Write("User input");
            if (IsChanged)
            {
                new DialogUnsavedChangesVM(Info, OnCancelResponse).Launch();
            }
            else
            {
                mIsPendingClose = true;
            }
        }

        /// <summary>
        /// null keeps the window open. true saves and false reverts through ClearCommandExecute;
        /// either way the close is then flagged. After a save the delays are sent before closing.
        /// After a failed save IsStatusError is set, so the next pass closes with the
        /// unsent-changes warning.
        /// </summary>
        private void OnCancelResponse(bool? toSave)
        {
            if (!toSave.HasValue)
            {
                Log.Write("User canceled close");
            }
            else
            {
                if (toSave.Value)
                {
                    SaveCommandExecute();
                }
                else
                {
                    ClearCommandExecute();
                }
                mIsPendingClose = true;
            }
        }

        #endregion

        #region Save/Reload

        private void ReloadDelayTimes()
        {
            // Reads the in-memory device parameters, which SaveDelayTimes updates only after both
            // database writes.
            LockDelayTime = mDeviceInfo.DeviceParameters.LockDelayCount;
            UnlockDelayTime = mDeviceInfo.DeviceParameters.UnlockDelayCount;
        }

        /// <summary>
        /// Writes both delays over one connection, then updates the in-memory parameters. Any
        /// exception goes up to SaveCommandExecute and leaves the in-memory values unchanged.
        /// </summary>
        private void SaveDelayTimes()
        {
            Log.Write("Saving delay times to database");

            using (var conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                var deviceParametersDb = new DeviceParametersDb(conn);

                Log.Write($"Saving {nameof(LockDelayTime)} of {LockDelayTime} to database");
                deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.LockDelayCount, null, null, LockDelayTime, null, null);

                Log.Write($"Saving {nameof(UnlockDelayTime)} of {UnlockDelayTime} to database");
                deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.UnlockDelayCount, null, null, UnlockDelayTime, null, null);
            }

            mDeviceInfo.DeviceParameters.LockDelayCount = LockDelayTime;
            mDeviceInfo.DeviceParameters.UnlockDelayCount = UnlockDelayTime;
            Log.Write("Save succeeded");
        }

        private void LockDelayIncreaseCommandExecute()
        {
            // Each edit sets both flags: it needs a database save and a send to the board.
            LockDelayTime += DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private void UnlockDelayIncreaseCommandExecute()
        {
            UnlockDelayTime += DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private void LockDelayDecreaseCommandExecute()
        {
            LockDelayTime -= DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        private void UnlockDelayDecreaseCommandExecute()
        {
            UnlockDelayTime -= DELAY_TIME_CHANGE_INCREMENT;
            IsChanged = true;
            UnsentChanges = true;
        }

        /// <summary>
        /// A successful save queues a delay send and refreshes command state for the now-false
        /// IsChanged. On failure IsChanged stays true and an update failure status is shown.
        /// </summary>
        private void SaveCommandExecute()
        {
            try
            {
                SaveDelayTimes();
                mIsPendingSendDelayCommand = true;
                IsChanged = false;
                Info.CommandFactory.RefreshCommandCanExecute();
            }
            catch (Exception e)
            {
                Log.Write(e);
                StatusInfo = new ConditionInfo(ConditionCodes.UpdateFailure, ConditionLocations.GUIUpdatingDatabase);
                IsStatusError = true;
            }
        }

        private void ClearCommandExecute()
        {
            // The saved values are restored, and UnsentChanges is set so they are sent to the
            // board ahead of the next move.
            ReloadDelayTimes();
            UnsentChanges = true;
            IsChanged = false;
        }

        private void LaunchCycleTestCommandExecute()
        {
            // Only sets the flag; the overlay is launched on the next pass.
            mCycleTestActive = true;
        }

        #endregion

        #region Send Commands

        private void SendDelayTimesToHardware()
        {
            Log.Write($"Sending UnlockDelayTime {UnlockDelayTime} and LockDelayTime {LockDelayTime} to hardware");
            // Both delays go in one command, unlock value first.
            SendCommandToHardware(new SetLockDelayCommand(UnlockDelayTime, LockDelayTime, OnSetLockDelayCommandResponse));
        }

        private void SendLockQueryRequest()
        {
            SendCommandToHardware(new GetLockStateCommand(OnLockStateCommandResponse));
        }

        #endregion

        #region Response Handlers

        /// <summary>
        /// Runs the query's own callback first, then updates the lock state only on success. On
        /// success with no callback error, the status is left as it was, so an earlier error stays
        /// shown.
        /// </summary>
        private void OnLockStateCommandResponse(CommandResults result, bool lockStateIsLocked, Action<CommandResults> callback)
        {
            callback?.Invoke(result);
            if (result == CommandResults.Success)
            {
                LockStateIsLocked = lockStateIsLocked;
            }
            UpdateStatus(result, ConditionLocations.GUIQueryingLockState, updateOnSuccess: false); //We don't want a success message to flash on release
            DetermineNextCommand();
        }

        private void UpdateStatus(CommandResults result, ConditionLocations operationAttempted, bool updateOnSuccess = true)
        {
            // The log line uses mLastCommandSent. Successful queries are not logged.
            if (updateOnSuccess || result != CommandResults.Success)
            {
                Log.Write($"Command {mLastCommandSent.GetHardwareCommand()} result {result} ({mLastCommandSent.Response})");
            }
            // Results not listed here leave the status unchanged.
            switch (result)
            {
                case CommandResults.Success:
                    if (updateOnSuccess)
                    {
                        IsStatusError = false;
                        StatusInfo = new ConditionInfo(ConditionCodes.NoError, operationAttempted);
                    }
                    break;
                case CommandResults.Timeout:
                    IsStatusError = true;
                    StatusInfo = new ConditionInfo(ConditionCodes.UICommandLockBoardTimeout, operationAttempted);
                    break;
                case CommandResults.Error:
                case CommandResults.FatalError:
                case CommandResults.LockFailure:
                    IsStatusError = true;
                    StatusInfo = CreateFailure(result, operationAttempted);
                    break;
            }
        }

        /// <summary>
        /// Maps a failure result to a condition code; any result other than the three listed gives
        /// the catch-all code.
        /// </summary>
        private ConditionInfo CreateFailure(CommandResults result, ConditionLocations operationAttempted)
        {
            ConditionCodes statusCode;
            switch (result)
            {
                case CommandResults.LockFailure:
                    statusCode = ConditionCodes.LockFailure;
                    break;
                case CommandResults.Error:
                    statusCode = ConditionCodes.UnknownError;
                    break;
                case CommandResults.FatalError:
                    statusCode = ConditionCodes.LockBoardFatalError;
                    break;
                default:
                    statusCode = ConditionCodes.UnknownThingsInCodeHatchThatShouldNotBeHuh;
                    break;
            }
            return new ConditionInfo(statusCode, operationAttempted);
        }

        private void OnSetSystemModeCommandResponse(CommandResults result)
        {
            // The status location comes from mLastCommandWasUnlock. The in-process flag is cleared
            // after the status update, which re-enables the lock, unlock and cycle test commands.
            UpdateStatus(result, mLastCommandWasUnlock ? ConditionLocations.GUIUnlockingLock : ConditionLocations.GUILockingLock);
            LockStateCommandInProcess = false;
            DetermineNextCommand();
        }

        private void OnSetLockDelayCommandResponse(CommandResults result)
        {
            // UnsentChanges is cleared only on success, so after a failed send the delays are sent
            // again before any queued move.
            UpdateStatus(result, ConditionLocations.GUISettingUnlockDelay); // unlock and lock are both sent at the same time, so...
            if (result == CommandResults.Success)
            {
                UnsentChanges = false;
            }
            DetermineNextCommand();
        }

        protected override void OnFinished()
        {
            // Restores Normal mode, runs the base finish, then calls the caller's callback with
            // null.
            Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            base.OnFinished();
            mCallback?.Invoke(null);
        }
        #endregion
    }
}
