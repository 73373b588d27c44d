namespace Common.EventAggregator.Events
{
    /// <summary>
    /// Base of every aggregated event; the aggregator hands it the dispatcher for UI-thread
    /// subscriptions.
    /// </summary>
    public abstract class EventBase
    {
        internal IDispatcherFacade Dispatcher { get; set; }
    }
}
