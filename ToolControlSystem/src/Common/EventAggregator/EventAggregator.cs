using System;
using System.Collections.Generic;
using Common.EventAggregator.Events;

namespace Common.EventAggregator
{
    /// <summary>
    /// Holds one instance per event type. UI-thread subscriptions of its events are delivered
    /// through the dispatcher facade when one is given, else on the publishing thread.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> mEvents = new Dictionary<Type, EventBase>();
        private readonly IDispatcherFacade mDispatcher;

        public EventAggregator()
            : this(null)
        {
        }

        public EventAggregator(IDispatcherFacade dispatcher)
        {
            mDispatcher = dispatcher;
        }

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (mEvents)
            {
                if (!mEvents.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { Dispatcher = mDispatcher };
                    mEvents.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }
}
