using System;
using System.Windows;

namespace Common.EventAggregator.Events
{
    /// <summary>
    /// Events published for the UI thread are queued on the WPF dispatcher.
    /// </summary>
    public class DispatcherWindowsFramework : IDispatcherFacade
    {
        public void BeginInvoke(Delegate method, object arg)
        {
            Application.Current.Dispatcher.BeginInvoke(method, arg);
        }
    }
}
