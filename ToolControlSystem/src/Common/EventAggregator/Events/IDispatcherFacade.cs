using System;

namespace Common.EventAggregator.Events
{
    /// <summary>
    /// Posts a call to the UI thread without waiting for it.
    /// </summary>
    public interface IDispatcherFacade
    {
        void BeginInvoke(Delegate method, object arg);
    }
}
