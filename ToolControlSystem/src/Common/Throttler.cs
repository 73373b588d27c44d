using System;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Coalesces requests for an action: it runs on a background thread at most once per period.
    /// A request while the action is pending adds nothing; a request while it runs queues one more
    /// run, a period after the current one.
    /// </summary>
    public class Throttler : IDisposable
    {
        private readonly Action mAction;
        private readonly int mPeriodMilliseconds;
        private readonly object mLock = new object();
        private readonly Timer mTimer;
        private DateTime mLastRunUtc = DateTime.MinValue;
        private bool mPending;
        private bool mRunning;
        private bool mDisposed;

        public Throttler(Action action, int periodMilliseconds)
        {
            mAction = action;
            mPeriodMilliseconds = periodMilliseconds;
            mTimer = new Timer(OnTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs the action as soon as a period has passed since the last run. A periodic check
        /// never runs early: it always waits a full period, so it joins any request coming later.
        /// </summary>
        public void RequestAction(bool isPeriodicCheck = false)
        {
            lock (mLock)
            {
                if (mDisposed || mPending)
                {
                    return;
                }
                mPending = true;
                if (mRunning)
                {
                    return;
                }

                double sinceLastRun = (DateTime.UtcNow - mLastRunUtc).TotalMilliseconds;
                long wait = isPeriodicCheck ? mPeriodMilliseconds : (long)Math.Max(0, mPeriodMilliseconds - sinceLastRun);
                mTimer.Change(wait, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mDisposed = true;
                mTimer.Dispose();
            }
        }

        private void OnTimerElapsed(object state)
        {
            lock (mLock)
            {
                if (mDisposed || !mPending)
                {
                    return;
                }
                mPending = false;
                mRunning = true;
            }

            try
            {
                mAction();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                lock (mLock)
                {
                    mRunning = false;
                    mLastRunUtc = DateTime.UtcNow;
                    if (mPending && !mDisposed)
                    {
                        mTimer.Change(mPeriodMilliseconds, Timeout.Infinite);
                    }
                }
            }
        }
    }
}
