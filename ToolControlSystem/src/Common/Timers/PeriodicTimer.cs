using System;

namespace Common.Timers
{
    /// <summary>
    /// Fires every Interval milliseconds at a fixed rate until stopped; a slow callback can
    /// overlap the next tick.
    /// </summary>
    public class PeriodicTimer : AbstractTimer
    {
        public PeriodicTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        public PeriodicTimer(Action callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        protected override int Period => Interval;
    }
}
