/*
 * Declares the two payload-free events that AbstractDateChangeMonitor publishes, with a
 * placeholder object as the argument.
 */
using Common.EventAggregator.Events;

namespace ToolControlSystem
{
    public class Events
    {
        public class DateChangedEvent : CompositePresentationEvent<object>
        {
        }

        public class UserChangedTimeEvent : CompositePresentationEvent<object>
        {
        }
    }
}
