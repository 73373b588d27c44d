using Common.EventAggregator.Events;
using System;

namespace KeylessEntry
{
    /// <summary>
    /// Any event published through this facade throws.
    /// </summary>
    class DispatcherFacadeAvalonia : IDispatcherFacade
    {
        public void BeginInvoke(Delegate method, object arg)
        {
            throw new NotImplementedException("to do");
        }
    }
}
