using System;
using System.Threading;

namespace Common.Timers
{
    /// <summary>
    /// Fires repeatedly, the next tick Interval milliseconds after the previous callback has
    /// finished, so callbacks never overlap.
    /// </summary>
    public class RepeatingTimer : AbstractTimer
    {
        public RepeatingTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        public RepeatingTimer(Action callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        /// <summary>
        /// A running timer fires now and then repeats from there; a stopped one does nothing.
        /// </summary>
        public void ForceExpire()
        {
            lock (mLock)
            {
                if (Enabled)
                {
                    Arm(0);
                }
            }
        }

        protected override void OnTickDone(Timer timer)
        {
            timer.Change(Interval, Timeout.Infinite);
        }
    }
}
