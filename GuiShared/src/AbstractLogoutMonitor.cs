/*
 * Logs out after inactivity with a one-shot timer. The most recently constructed monitor is kept
 * in a static field, replacing and disposing the previous one, so the static Reset reaches it from
 * user activity anywhere. CurrentEmployeeUpdatedEvent arrives on a background thread; logging in
 * schedules the timer and logging out stops it. The interval comes from the subclass and may be
 * adjusted by EnforcedMinimumTimeoutSeconds; on expiry InactivityTimeoutEvent fires unless
 * SpecialTimerElapsedHandler handles it. Timer and state changes happen under mLockObject.
 */
using System;
using Common.EventAggregator.Events;
using ToolControlSystem.Wcf;
using Common;
using Common.Timers;
using GuiShared.Events;

namespace GuiShared
{
    public abstract class AbstractLogoutMonitor
    {
        #region Member Variables, Properties and Destructor...

        /// <summary>
        /// Target of the static Reset; it is cleared by Dispose.
        /// </summary>
        protected static AbstractLogoutMonitor mCurrentLogoutMonitor;

        public delegate void SimpleDelegate();
        public event SimpleDelegate InactivityTimeoutEvent;        
        public event SimpleDelegate TimeoutConditionClearedEvent;
        protected readonly object mLockObject = new object();

        protected IDisplayManagerBase mInfo;

        private OneShotTimer mTimer;
        private int mEnforcedMinimumTimeoutSeconds = 0;
        protected bool mIsIgnoreMode;
        protected bool mIsLoggedOut;
        protected abstract int GetIntervalInSeconds();

        public AbstractLogoutMonitor(IDisplayManagerBase info)
        {
            lock (mLockObject)
            {
                mCurrentLogoutMonitor?.Dispose();
                mCurrentLogoutMonitor = this;
            }
            mInfo = info;

            // A new monitor assumes nobody is logged in, so no timeout runs until a login event
            // arrives.
            mIsLoggedOut = true;
            mTimer = new OneShotTimer(OnTimerElapsed, 1000);// dummy-up an expired timer, just in case we need to Stop() it during initialization...

            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdatedEvent, ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Once the timer is disposed and nulled, Reset_NonStatic and OnTimerElapsed return early.
        /// </summary>
        public virtual void Dispose()
        {
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdatedEvent);

            lock (mLockObject)
            {
                if (mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }

                mCurrentLogoutMonitor = null;
            }
        }
        #endregion

        #region CurrentEmployee Event...

        protected virtual void OnCurrentEmployeeUpdatedEvent(WcfEmployee employee)
        {
            // A null employee or the locked placeholder counts as logged out.
            LoginUpdated((employee?.Id ?? EmployeeDefaults.EmployeeLocked.Id) == EmployeeDefaults.EmployeeLocked.Id);
        }

        protected void LoginUpdated(bool isLoggedOut)
        {
            lock (mLockObject)
            {
                mIsLoggedOut = isLoggedOut;

                if (isLoggedOut)
                {
                    Stop(true);
                }
                else
                {
                    Reset_NonStatic(true);
                }
            }
        }
        #endregion

        #region Timers...
        public static void Reset(bool writeLog = false)
        {
            mCurrentLogoutMonitor?.Reset_NonStatic(writeLog);
        }

        /// <summary>
        /// Always stops the timer first, so each call restarts the countdown. For example, an
        /// interval of 300 with an enforced value of 60 runs for 60 s; an interval of 0 with 120
        /// enforced runs for 120 s; with enforced 0 the interval is used as is, and a result of 0
        /// leaves the timer stopped.
        /// </summary>
        protected void Reset_NonStatic(bool writeLog = false)
        {
            lock (mLockObject)
            {
                if (mTimer == null)
                    return;

                Stop();

                if (mIsLoggedOut || mIsIgnoreMode) return;

                var interval = GetIntervalInSeconds();

                if (EnforcedMinimumTimeoutSeconds > 0)
                {
                    if (interval > 0)
                    {
                        interval = Math.Min(interval, EnforcedMinimumTimeoutSeconds);
                    }
                    else if (EnforcedMinimumTimeoutSeconds == -1)
                    {
                        interval = 0;
                    }
                    else
                    {
                        interval = EnforcedMinimumTimeoutSeconds;
                    }
                }

                var milliseconds = interval * 1000;
                if (milliseconds != 0)
                {
                    if(writeLog)
                    {
                        Log.Write($"Starting timer for {milliseconds} milliseconds");
                    }
                    mTimer.Start(milliseconds);
                }
            }
        }

        public int EnforcedMinimumTimeoutSeconds
        {
            get => mEnforcedMinimumTimeoutSeconds;
            // Reschedules at once so the new limit takes effect on the running countdown.
            set
            {
                Log.Write($"Changing enforced minimum timeout seconds from {mEnforcedMinimumTimeoutSeconds} to {value}");
                mEnforcedMinimumTimeoutSeconds = value;
                Reset_NonStatic(false);
            }
        }

        /// <summary>
        /// When the timer has already expired or was never started, stopping raises
        /// TimeoutConditionClearedEvent instead; this is how a reset after a timeout reports that
        /// the condition is gone.
        /// </summary>
        protected void Stop(bool writeLog = false)
        {
            lock (mLockObject)
            {
                if (mTimer.Enabled)
                {
                    if(writeLog)
                    {
                        Log.Write("Stopping timer");
                    }
                    mTimer.Stop();
                }
                else
                {
                    TimeoutConditionClearedEvent?.Invoke();
                }
            }
        }

        /// <summary>
        /// Subscribers to InactivityTimeoutEvent run while mLockObject is held.
        /// </summary>
        private void OnTimerElapsed()
        {
            lock (mLockObject)
            {
                if (mTimer == null)
                    return;
                mTimer.Stop();

                if (mIsLoggedOut || mIsIgnoreMode)
                {
                    Log.Write("Timer elapsed: Ignore Mode");
                    return;
                }
                if (!SpecialTimerElapsedHandler())
                {
                    Log.Write("Timer elapsed: Inactivity Timeout");
                    InactivityTimeoutEvent?.Invoke();
                }
            }
        }

        /// <summary>
        /// Overrides return true to handle expiry themselves and suppress InactivityTimeoutEvent.
        /// </summary>
        protected virtual bool SpecialTimerElapsedHandler()
        {
            return false;
        }
        #endregion
    }
}
