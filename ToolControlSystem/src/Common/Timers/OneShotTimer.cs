using System;

namespace Common.Timers
{
    /// <summary>
    /// Fires once, Interval milliseconds after Start; it can be started again, also from its own
    /// callback.
    /// </summary>
    public class OneShotTimer : AbstractTimer
    {
        public OneShotTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        public OneShotTimer(Action callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        protected override void OnTick()
        {
            Disarm();
        }
    }
}
