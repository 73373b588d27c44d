/*
 * Connects the base date change monitor to the Windows SystemEvents.TimeChanged event, turning
 * each raised event into the callback that the base class supplies.
 */
using System;
using Common.EventAggregator;
using Microsoft.Win32;
using ToolControlSystem;

namespace ToolControlService
{
    /// <summary>
    /// Date change monitor that learns of clock changes from the system's TimeChanged event.
    /// </summary>
    public class DateChangeMonitorWindows : AbstractDateChangeMonitor
    {
        /// <summary>
        /// The handler is kept so that unsubscribing removes the same delegate instance that was
        /// added; a fresh lambda would not match, and the handler would stay attached.
        /// </summary>
        private EventHandler mTimeChangedHandler;

        public DateChangeMonitorWindows(IEventAggregator eventManager) : base(eventManager)
        {
        }

        protected override void HandleTimeChangeSubscription(bool isSubscribing, Action onTimeChangedCallback)
        {
            if (isSubscribing)
            {
                mTimeChangedHandler = (sender, e) => onTimeChangedCallback();
                SystemEvents.TimeChanged += mTimeChangedHandler;
            }
            else if (mTimeChangedHandler != null)
            {
                SystemEvents.TimeChanged -= mTimeChangedHandler;
                // Clearing the handler makes a second unsubscribe call do nothing.
                mTimeChangedHandler = null;
            }
        }
    }
}
