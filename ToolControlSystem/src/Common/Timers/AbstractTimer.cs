using System;
using System.Collections.Generic;
using System.Threading;

namespace Common.Timers
{
    /// <summary>
    /// Timer whose callback runs on a thread-pool thread. Each Start arms a fresh system timer,
    /// so a tick from before Stop or a restart is never delivered. Started timers are kept
    /// referenced until they stop, so an unreferenced "new OneShotTimer(...).Start()" still fires.
    /// Exceptions from the callback are logged.
    /// </summary>
    public abstract class AbstractTimer : IDisposable
    {
        private static readonly HashSet<AbstractTimer> sStartedTimers = new HashSet<AbstractTimer>();

        private readonly Action<AbstractTimer> mCallback;
        protected readonly object mLock = new object();
        private Timer mTimer;

        protected AbstractTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
        {
            mCallback = callback;
            Interval = intervalMilliseconds;
        }

        protected AbstractTimer(Action callback, int intervalMilliseconds)
            : this(timer => callback(), intervalMilliseconds)
        {
        }

        public int Interval { get; private set; }

        public bool Enabled
        {
            get
            {
                lock (mLock)
                {
                    return mTimer != null;
                }
            }
        }

        public void Start()
        {
            Start(Interval);
        }

        public void Start(int intervalMilliseconds)
        {
            lock (mLock)
            {
                Interval = intervalMilliseconds;
                Arm(intervalMilliseconds);
            }
        }

        /// <summary>
        /// Restarts the countdown from now.
        /// </summary>
        public void Reset()
        {
            Start(Interval);
        }

        public void Reset(int intervalMilliseconds)
        {
            Start(intervalMilliseconds);
        }

        public void Stop()
        {
            lock (mLock)
            {
                Disarm();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Period handed to the system timer; Timeout.Infinite for a single tick.
        /// </summary>
        protected virtual int Period => Timeout.Infinite;

        /// <summary>
        /// Called under mLock when a current tick arrives, before the callback.
        /// </summary>
        protected virtual void OnTick()
        {
        }

        /// <summary>
        /// Called under mLock after the callback of a tick of the given system timer, if that timer
        /// is still the current one.
        /// </summary>
        protected virtual void OnTickDone(Timer timer)
        {
        }

        // Called under mLock.
        protected void Arm(int dueTimeMilliseconds)
        {
            mTimer?.Dispose();
            Timer timer = null;
            timer = new Timer(state => OnTimerElapsed(timer), null, Timeout.Infinite, Timeout.Infinite);
            mTimer = timer;
            lock (sStartedTimers)
            {
                sStartedTimers.Add(this);
            }
            timer.Change(Math.Max(0, dueTimeMilliseconds), Period);
        }

        // Called under mLock.
        protected void Disarm()
        {
            mTimer?.Dispose();
            mTimer = null;
            lock (sStartedTimers)
            {
                sStartedTimers.Remove(this);
            }
        }

        private void OnTimerElapsed(Timer timer)
        {
            lock (mLock)
            {
                if (!ReferenceEquals(timer, mTimer))
                {
                    return;
                }
                OnTick();
            }

            try
            {
                mCallback(this);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            lock (mLock)
            {
                if (ReferenceEquals(timer, mTimer))
                {
                    OnTickDone(timer);
                }
            }
        }
    }
}
