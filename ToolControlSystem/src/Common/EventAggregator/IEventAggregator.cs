using Common.EventAggregator.Events;

namespace Common.EventAggregator
{
    public interface IEventAggregator
    {
        /// <summary>
        /// Returns the one instance of the event type held by this aggregator.
        /// </summary>
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }
}
