/*
 * Runs an endless lock/unlock cycle test on a device, keeping counts of cycles and failures for
 * display and logging. Start reads the lock sensor and sends the opposite move. Each move result
 * starts the pause timer, and the timer's expiry reads the sensor again and sends the next move,
 * so read, move and pause repeat until Stop or a fatal error. The sensor and move functions are
 * injected as callback-style actions. One lock object guards the start, stop, move-result, timer
 * and in-test sensor-result paths. A failed move is retried after 2 seconds, and a second
 * consecutive failure switches to 20-minute pauses until a move succeeds.
 */
using System;
using System.Linq;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared.Device.Hardware.LockDiagnostics
{
    public class LockCycleTestVM : AbstractStandardDeviceOverlayBaseVM
    {
        /// <summary>
        /// Upper bound for both configurable pause delays: 600000 ms, or 10 minutes.
        /// </summary>
        private const int MAX_PAUSE_DELAY_MILLISECS = 600000;
        private readonly IDeviceInfoBase mDeviceInfo;
        /// <summary>
        /// Injected sensor read: called with a callback that receives the result code and the
        /// locked state, which may be null.
        /// </summary>
        private readonly Action<Action<ConditionCodes, bool?>> mGetIsLockedStateFunction;
        /// <summary>
        /// Injected lock move: the bool is the target locked state, and the callback receives the
        /// move's result code.
        /// </summary>
        private readonly Action<bool, Action<ConditionCodes>> mMoveLockWithCallbackFunction;

        private string mCurrentState = "";
        private int mPostLockDelayMillisecs = 2000;
        private int mPostUnLockDelayMillisecs = 2000;
        private int mCycleCount = 0;
        private int mSingleFailureCount = 0;
        private int mCoolDownFailureCount = 0;
        private int mRolloverFailureCount = 0;
        private int mPollingFailureCount = 0;
        private int mConsecutivePollingFailures = 0;
        private EmbeddedDisplayController mEmbeddedDisplayController;
        private DateTime mStartTime;
        private Common.Timers.OneShotTimer mPauseTimer;
        private bool mTestActive = false;
        private string mElapsedTime = "";
        private string mStartTimeDisplay = "";
        private string mStopTimeDisplay = "";
        /// <summary>
        /// True while a sensor read or move is outstanding. Stop then only sets mStopRequested and
        /// leaves the pending callback to finish the stop.
        /// </summary>
        private volatile bool mCommandInFlight = false;
        /// <summary>
        /// Set after a move fails; a second failure while it is set triggers the cooldown pause.
        /// </summary>
        private bool mLastCommandFailed = false;
        /// <summary>
        /// True while cooldown pauses are in effect, so the tool status is switched on entering
        /// cooldown and off on leaving it, not on every failure.
        /// </summary>
        private bool mExtendedPauseActive = false;
        private volatile bool mStopRequested = false;
        /// <summary>
        /// The lock state the test believes the hardware is in. It is flipped after each successful
        /// move and corrected from sensor reads.
        /// </summary>
        private bool mCurrentStateIsLocked = false;
        private readonly object mLockObject = new object();

        public LockCycleTestVM(IDeviceInfoBase deviceInfo, Action<Action<ConditionCodes, bool?>> getIsLockedStateFunction, Action<bool, Action<ConditionCodes>> moveLockWithCallbackFunction, Action<OverlayFinishTypes> closedCallback)
            : base("Lock Cycle Diagnostics", deviceInfo, HelpMenuKey.HowToTemplate, false, 0, false, false, true, false, false, false, closedCallback)
        {
            mGetIsLockedStateFunction = getIsLockedStateFunction;
            mMoveLockWithCallbackFunction = moveLockWithCallbackFunction;
            mDeviceInfo = deviceInfo;

            // The pause timer drives each next step of the cycle; OnFinished stops and disposes
            // it.
            mPauseTimer = new Common.Timers.OneShotTimer(OnPauseTimerElapsed, mPostUnLockDelayMillisecs);

            // Start is enabled only while TestActive is false, and Stop below only while it is
            // true.
            StartCommand = Info.CommandFactory.Create(x => StartCommandExecute()
                , this
                , x => x.TestActive
                , x => !x
                , ConditionLocations.BtnStartTest
                , HandlerType.DisplayOverlay_Background);

            StopCommand = Info.CommandFactory.Create(x => StopCommandExecute()
                , this
                , x => x.TestActive
                , x => x
                , ConditionLocations.BtnStopTest
                , HandlerType.DisplayOverlay_Background);
        }

        public override void Activate()
        {
            if (Info.EmbeddedDisplay != null)
            {
                // The embedded display only shows this notice; the controller is created on
                // activation and disposed in OnFinished.
                mEmbeddedDisplayController = new EmbeddedDisplayController(Info, CancelCommand, "Lock cycle test requires attached monitor and keyboard");
            }

            base.Activate();
        }

        protected override void OnFinished()
        {
            // Releases the pause timer and the embedded display controller when the overlay
            // closes.
            if (mPauseTimer != null)
            {
                mPauseTimer.Stop();
                mPauseTimer.Dispose();
                mPauseTimer = null;
            }

            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }

            base.OnFinished();
        }

        protected override System.Windows.Input.ICommand CancelCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile,
            Action defaultExecute, bool defaultCanExecute)
        {
            // get rid of the cancel commands once the test is running
            // we don't want them to cancel the test this way
            return Info.CommandFactory.Create(x =>
            {
                // Runs the base cancel action, but this command is enabled only while TestActive
                // is false.
                defaultExecute?.Invoke();
            }
                , this
                , x => x.TestActive
                , x => !x
                , defaultLocation
                , HandlerType.DisplayOverlay_Background);
        }

        public System.Windows.Input.ICommand StartCommand { get; }
        public System.Windows.Input.ICommand StopCommand { get; }

        public string CurrentState
        {
            get => mCurrentState;
            set { mCurrentState = value; OnPropertyChanged(nameof(CurrentState)); }
        }

        public int PostLockDelayMillisecs
        {
            get => mPostLockDelayMillisecs;
            set
            {
                // Values outside 1 to 600000 ms are ignored without a change notification, so the
                // previous delay stays.
                if (value > 0 && value <= MAX_PAUSE_DELAY_MILLISECS)
                {
                    mPostLockDelayMillisecs = value;
                    OnPropertyChanged(nameof(PostLockDelayMillisecs));
                }
            }
        }
        public int PostUnLockDelayMillisecs
        {
            get => mPostUnLockDelayMillisecs;
            set
            {
                if (value > 0 && value <= MAX_PAUSE_DELAY_MILLISECS)
                {
                    mPostUnLockDelayMillisecs = value;
                    OnPropertyChanged(nameof(PostUnLockDelayMillisecs));
                }
            }
        }
        public int CycleCount
        {
            get => mCycleCount;
            set { mCycleCount = value; OnPropertyChanged(nameof(CycleCount)); }
        }

        // a single fail
        public int SingleFailureCount
        {
            get => mSingleFailureCount;
            set { mSingleFailureCount = value; OnPropertyChanged(nameof(SingleFailureCount)); }
        }

        // a double fail = cool down
        public int CoolDownFailureCount
        {
            get => mCoolDownFailureCount;
            set { mCoolDownFailureCount = value; OnPropertyChanged(nameof(CoolDownFailureCount)); }
        }

        // got false, then thought we needed to take action, but feedback said we were right
        public int RolloverFailureCount
        {
            get => mRolloverFailureCount;
            set { mRolloverFailureCount = value; OnPropertyChanged(nameof(RolloverFailureCount)); }
        }

        // from getLockedState
        public int PollingFailureCount
        {
            get => mPollingFailureCount;
            set { mPollingFailureCount = value; OnPropertyChanged(nameof(PollingFailureCount)); }
        }

        public bool TestActive
        {
            get => mTestActive;
            set { mTestActive = value; OnPropertyChanged(nameof(TestActive)); }
        }
        public string ElapsedTime
        {
            get => mElapsedTime;
            set { mElapsedTime = value; OnPropertyChanged(nameof(ElapsedTime)); }
        }   
        public string StartTimeDisplay
        {
            get => mStartTimeDisplay;
            set { mStartTimeDisplay = value; OnPropertyChanged(nameof(StartTimeDisplay)); }
        }
        public string StopTimeDisplay
        {
            get => mStopTimeDisplay;
            set { mStopTimeDisplay = value; OnPropertyChanged(nameof(StopTimeDisplay)); }
        }

        private void StartCommandExecute()
        {
            lock (mLockObject)
            {
                TestActive = true;
                // The first sensor read starts the cycle. If it fails or returns no value, the
                // test stops before any move is sent. A Stop pressed while it is outstanding waits
                // for the first move's result.
                mCommandInFlight = true;
                mGetIsLockedStateFunction(OnGetSensorStateInitialResult);
            }
        }

        private void OnGetSensorStateInitialResult(ConditionCodes result, bool? isLocked)
        {
            // A null state counts as a failed read even when the result code is Ok.
            if (result == ConditionCodes.Ok && isLocked.HasValue)
            {
                // Counters and displays are reset only after a good first read, so a failed start
                // leaves the previous run's counts visible.
                mStartTime = DateTime.Now;
                StartTimeDisplay = DateTime.UtcNow.ToString();
                StopTimeDisplay = "";
                ElapsedTime = "";
                CycleCount = 0;
                SingleFailureCount = 0;
                CoolDownFailureCount = 0;
                RolloverFailureCount = 0;
                PollingFailureCount = 0;
                mConsecutivePollingFailures = 0;
                mLastCommandFailed = false;
                mExtendedPauseActive = false;

                mCommandInFlight = true;
                mCurrentStateIsLocked = isLocked.GetValueOrDefault();
                // Moves to the opposite of the read state: reading locked sends an unlock request.
                mMoveLockWithCallbackFunction(!mCurrentStateIsLocked, OnLockMoveResult);
            }
            else
            {
                // A failed start goes through StopTest, so it is logged and TestActive is cleared.
                StopTest("Bad sensor state");
                new MessageOverlayVM("Cannot start with unknown sensor state", Info).Launch();
            }
        }

        private void StopCommandExecute()
        {
            lock(mLockObject)
            {
                // If a callback is pending, it will see mStopRequested and call StopTest itself.
                // Otherwise the test is in a pause and stops at once.
                if (mCommandInFlight)
                    mStopRequested = true;
                else
                    StopTest(string.Empty);
            }
        }

        private void OnLockMoveResult(ConditionCodes result)
        {
            lock (mLockObject)
            {
                mCommandInFlight = false;

                // Counts every move result, failures included, so CycleCount is the number of
                // moves attempted.
                CycleCount++;
                // Formats days:hours:minutes:seconds: 1 day, 2 h, 3 min and 4 s gives "1:2:03:04".
                ElapsedTime = (DateTime.Now - mStartTime).ToString(@"d\:h\:mm\:ss");
                // Logs after every second move, once per lock and unlock pair.
                if (CycleCount % 2 == 0)
                    WriteCycleTestInfoToLog();

                // A stop is honoured before the result is acted on, so no further pause or move is
                // scheduled.
                if (mStopRequested)
                {
                    StopTest(string.Empty);
                    return;
                }

                if (result == ConditionCodes.Ok)
                {
                    mLastCommandFailed = false;

                    // Clears the cooldown tool status only when a cooldown was in effect.
                    if (mExtendedPauseActive)
                        SetToolStatusToIndicateTestState(false);
                    mExtendedPauseActive = false;

                    mCurrentStateIsLocked = !mCurrentStateIsLocked;
                    // The pause depends on the new state: PostLockDelayMillisecs after locking,
                    // PostUnLockDelayMillisecs after unlocking.
                    mPauseTimer.Start(mCurrentStateIsLocked ? PostLockDelayMillisecs : PostUnLockDelayMillisecs);
                    CurrentState = mCurrentStateIsLocked? GUIStrings.Locked : GUIStrings.Unlocked;
                }
                else if (mLastCommandFailed)
                {
                    // Later failures keep landing here, because mLastCommandFailed stays set until
                    // a move succeeds. Each one adds to CoolDownFailureCount and restarts the long
                    // pause.
                    Common.Log.Write($"Lock move failed twice, trying extended pause: {result}");

                    // maintain a 20 minute pause and do not send to last command to the toolhead
                    if (!mExtendedPauseActive)
                        SetToolStatusToIndicateTestState(true);
                    mExtendedPauseActive = true;

                    CoolDownFailureCount++;

                    mPauseTimer.Start(1200000);
                    CurrentState = $"{GUIStrings.Failed} : {GUIStrings.Retry} after 20 min cooldown";
                }
                else
                {
                    // The believed state is not flipped, so after the 2-second pause the same move
                    // is requested again unless the sensor read shows a different state.
                    Common.Log.Write($"Lock move failed, retrying 1 time: {result}");
                    mLastCommandFailed = true;
                    SingleFailureCount++;

                    mPauseTimer.Start(2000);
                    CurrentState = $"{GUIStrings.Failed} : {GUIStrings.Retry} 1";
                }
            }
        }

        private void StopTest(string newStatus)
        {
            // Logs the final counts and clears the cooldown status, whatever state the test
            // stopped in.
            StopTimeDisplay = DateTime.UtcNow.ToString();
            CurrentState = newStatus;
            mPauseTimer.Stop();
            TestActive = false;
            // Clearing the request lets a later Start run without stopping immediately.
            mStopRequested = false;
            WriteCycleTestInfoToLog();
            SetToolStatusToIndicateTestState(false);
        }

        private void SetToolStatusToIndicateTestState(bool isInCoolDown)
        {
            // mDeviceInfo.Device.ToolId must have a value, or Value throws.
            DeviceStatusHelper.UpdateDeviceStatusState(isInCoolDown,
                ToolStatuses.Text, mDeviceInfo, mDeviceInfo.Device.ToolId.Value, true, null, true);
        }

        private void WriteCycleTestInfoToLog()
        {
            Common.Log.Write($"Lock cycle info: {CurrentState}; {nameof(CycleCount)}:{CycleCount}; {nameof(SingleFailureCount)}: {SingleFailureCount}; {nameof(CoolDownFailureCount)}: {CoolDownFailureCount}; {nameof(ElapsedTime)}: {ElapsedTime} ");
        }

        private void OnPauseTimerElapsed()
        {
            lock (mLockObject)
            {
                // Checks for a pending stop before sending another sensor read.
                if (mStopRequested)
                {
                    StopTest(string.Empty);
                    return;
                }

                mCommandInFlight = true;
                mGetIsLockedStateFunction(OnGetLockStateResultDuringTest);
            }
        }

        private void OnGetLockStateResultDuringTest(ConditionCodes result, bool? isLocked)
        {
            lock (mLockObject)
            {
                if (mStopRequested)
                {
                    StopTest(string.Empty);
                    return;
                }

                // Failed reads are retried immediately, with no pause. Failures 1 to 5 in a row
                // retry, the sixth stops the test, and any good read resets the run of failures.
                if (result != ConditionCodes.Ok)
                {
                    Common.Log.Write($"Get lock status failed: {result}");
                    PollingFailureCount++;
                    mConsecutivePollingFailures++;

                    // If every request fails, stop the test so we don't repeatedly retry
                    if (mConsecutivePollingFailures > 5)
                    {
                        StopTest("ERROR: consecutive polling failures");
                    }
                    else
                    {
                        mGetIsLockedStateFunction(OnGetLockStateResultDuringTest);
                    }
                }
                else
                {
                    mConsecutivePollingFailures = 0;

                    // If our expected state, based on the last move, differs from what we just read on the toolhead, then assume that a rollover just occurred
                    if (isLocked != mCurrentStateIsLocked)
                    {
                        Common.Log.Write($"Expected locked state = {mCurrentStateIsLocked}, actual = {isLocked}, suspected rollover");
                        RolloverFailureCount++;
                        if (isLocked.HasValue)
                            mCurrentStateIsLocked = isLocked.Value;
                    }

                    // The label names the move about to be sent, e.g. Unlocking when the test
                    // believes the lock is locked.
                    CurrentState = mCurrentStateIsLocked ? GUIStrings.Unlocking : GUIStrings.Locking;
                    mMoveLockWithCallbackFunction(!mCurrentStateIsLocked, OnLockMoveResult);
                }
            }
        }
    }
}
