using Common.EventAggregator.Events;
using System;

namespace KeylessEntry
{
    /// <summary>
    /// Events published for the UI thread are posted to the Avalonia dispatcher.
    /// </summary>
    class DispatcherFacadeAvalonia : IDispatcherFacade
    {
        public void BeginInvoke(Delegate method, object arg)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => method.DynamicInvoke(arg));
        }
    }
}
