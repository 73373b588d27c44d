/*
 * Raises an event whenever the local calendar date changes, whether at midnight or because the
 * system clock was changed. The constructor records today's date and arms a one-shot timer to fire
 * just after the next midnight. When that timer fires, or when the derived class reports a system
 * time change, CheckForDateChange compares the date with the stored one. If the date differs, it
 * publishes DateChangedEvent, and it always re-arms the timer. Derived classes only decide how to
 * attach and detach the time-change callback.
 */
using System;
using Common;
using Common.EventAggregator;
using Common.Timers;

namespace ToolControlSystem
{
    public abstract class AbstractDateChangeMonitor : IDisposable
    {
        /// <summary>
        /// Extra milliseconds added past midnight, so that DateTime.Now.Date has already rolled
        /// over when the timer fires and the date comparison sees the new day.
        /// </summary>
        private const int c_msTimerOffset = 10;

        protected AbstractDateChangeMonitor(IEventAggregator eventManager)
        {
            Log.Write("Initializing DateChangeMonitor");

            mEventManager = eventManager;

            mLastDate = DateTime.Now.Date;
            mTimer = new OneShotTimer(OnDateChangeTimerElapsed, 1000);

            // Calling an abstract member here runs the derived override before the derived
            // constructor body, so an override must not rely on fields set in that body.
            HandleTimeChangeSubscription(true, OnSystemEventsTimeChanged);
            SetupTimerForTomorrow();
        }

        public void Dispose()
        {
            Log.Write("Disposing DateChangeMonitor");

            // Detaches the time-change callback before the timer is disposed.
            HandleTimeChangeSubscription(false, OnSystemEventsTimeChanged);

            if (mTimer != null)
            {
                mTimer.Dispose();
                mTimer = null;
            }
        }

        /// <summary>
        /// The derived class attaches the callback to its time-change source when isSubscribing is
        /// true and detaches it when false.
        /// </summary>
        protected abstract void HandleTimeChangeSubscription(bool isSubscribing, Action onTimeChangedCallback);

        private void OnDateChangeTimerElapsed()
        {
            Log.Write("Date Change Timer Elapsed");
            CheckForDateChange();
        }

        private void CheckForDateChange()
        {
            DateTime now = DateTime.Now.Date;
            // Uses inequality rather than a later-than check, so a clock set back past midnight
            // also publishes DateChangedEvent.
            if (mLastDate.Date != now.Date)
            {
                Log.Write("Date Change Detected");
                mLastDate = now;
                mEventManager.GetEvent<Events.DateChangedEvent>().Publish(new object());
            }
            // Re-armed even when the date is unchanged, because a clock change moves the real
            // distance to midnight.
            SetupTimerForTomorrow();
        }

        private void OnSystemEventsTimeChanged()
        {
            Log.Write(Log.Type.Info, "System time change event detected");
            // Published on every time-change notification, before the date check and whether or
            // not the date moved.
            mEventManager.GetEvent<Events.UserChangedTimeEvent>().Publish(new object());

            CheckForDateChange();
        }

        private void SetupTimerForTomorrow()
        {
            mTimer.Stop();

            DateTime now = DateTime.Now;
            DateTime dt = now.Date.AddDays(1);
            // For example, at 23:59:00 this gives 60000 + 10 = 60010 ms.
            var ms = (dt - now).TotalMilliseconds + c_msTimerOffset;
            mTimer.Start((int)ms);

            Log.Write("Date Change timer will expire in {0:F1} minutes", mTimer.Interval / (60.0 * 1000.0));
        }

        private OneShotTimer mTimer;
        private DateTime mLastDate;

        private readonly IEventAggregator mEventManager;
    }
}
