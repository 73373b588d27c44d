/*
 * Keeps a locked list of subscriptions for one payload type and hands each published payload to
 * them. Every Subscribe overload funnels into the four-argument form, which wraps the handler in a
 * Subscription holding either the delegate itself or a weak reference to its target plus its
 * MethodInfo. Publish prunes dead entries and snapshots the live delegates under the lock, then
 * calls them outside it, choosing the thread per subscription. The Dispatcher used for UI-thread
 * delivery is the one the aggregator set on the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common.EventAggregator.Events
{
    /// <summary>
    /// Event with a payload. Subscribers are held weakly unless keepSubscriberReferenceAlive is
    /// set (or the handler is static), so a collected subscriber silently drops out. Subscribe
    /// without a thread option calls the subscriber on the publishing thread.
    /// </summary>
    public class CompositePresentationEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Guarded by locking the list itself; Subscribe, Unsubscribe and Publish all take that
        /// lock.
        /// </summary>
        private readonly List<Subscription> mSubscriptions = new List<Subscription>();

        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, ThreadOption.PublisherThread, false);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            Subscribe(action, threadOption, false);
        }

        public void Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            lock (mSubscriptions)
            {
                mSubscriptions.Add(new Subscription(action, threadOption, keepSubscriberReferenceAlive));
            }
        }

        /// <summary>
        /// Removes the first subscription of this handler.
        /// </summary>
        public void Unsubscribe(Action<TPayload> action)
        {
            lock (mSubscriptions)
            {
                // A handler subscribed twice needs two calls to be fully removed.
                var subscription = mSubscriptions.FirstOrDefault(s => s.Matches(action));
                if (subscription != null)
                {
                    mSubscriptions.Remove(subscription);
                }
            }
        }

        public void Publish(TPayload payload)
        {
            var targets = new List<(Action<TPayload> Action, ThreadOption ThreadOption)>();
            lock (mSubscriptions)
            {
                // Drops entries whose weak target has been collected, so the list does not grow
                // with dead subscribers.
                mSubscriptions.RemoveAll(s => s.GetAction() == null);
                targets.AddRange(mSubscriptions.Select(s => (s.GetAction(), s.ThreadOption)));
            }

            // Handlers run outside the lock, so a handler may subscribe or unsubscribe; such
            // changes take effect from the next Publish, not this loop.
            foreach (var target in targets)
            {
                var action = target.Action;
                // GetAction is called again for the snapshot, so a target collected between the
                // pruning and the snapshot still shows up here as null.
                if (action == null)
                {
                    continue;
                }

                switch (target.ThreadOption)
                {
                    case ThreadOption.BackgroundThread:
                        BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => action(payload));
                        break;
                    // A UI-thread subscription with no dispatcher fails this guard and runs on the
                    // publishing thread through the default case.
                    case ThreadOption.UIThread when Dispatcher != null:
                        Dispatcher.BeginInvoke(action, payload);
                        break;
                    // An exception from a handler here reaches the caller of Publish, and the
                    // remaining targets are not called.
                    default:
                        action(payload);
                        break;
                }
            }
        }

        private class Subscription
        {
            private readonly Action<TPayload> mStrongAction;
            private readonly WeakReference mWeakTarget;
            private readonly MethodInfo mMethod;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
            {
                ThreadOption = threadOption;
                // In the weak case the delegate object is not kept, only its target and method, so
                // the subscription lasts only while something else references the target.
                if (keepSubscriberReferenceAlive || action.Target == null)
                {
                    mStrongAction = action;
                }
                else
                {
                    mWeakTarget = new WeakReference(action.Target);
                    mMethod = action.Method;
                }
            }

            public ThreadOption ThreadOption { get; }

            /// <summary>
            /// Null once a weakly held subscriber has been collected.
            /// </summary>
            public Action<TPayload> GetAction()
            {
                if (mStrongAction != null)
                {
                    return mStrongAction;
                }
                var target = mWeakTarget.Target;
                // A new delegate bound to the live target is built on each call.
                return target == null ? null : (Action<TPayload>)mMethod.CreateDelegate(typeof(Action<TPayload>), target);
            }

            public bool Matches(Action<TPayload> action)
            {
                // Strong entries use delegate equality; weak entries compare the live target by
                // reference, which cannot match once the target is collected.
                return mStrongAction != null
                    ? mStrongAction == action
                    : ReferenceEquals(mWeakTarget.Target, action.Target) && mMethod == action.Method;
            }
        }
    }
}
