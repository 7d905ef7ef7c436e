// Stand-in for the Prism library: event aggregator with publish/subscribe events.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (_events)
            {
                EventBase e;
                if (!_events.TryGetValue(typeof(TEvent), out e))
                {
                    _events[typeof(TEvent)] = e = new TEvent();
                }
                return (TEvent)e;
            }
        }
    }

    public abstract class EventBase
    {
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        /// <summary>
        /// Prism holds the action by weak reference by default and returns a subscription token;
        /// this stub holds it strongly until Unsubscribe and returns nothing.
        /// </summary>
        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] snapshot;
            lock (_subscribers)
            {
                snapshot = _subscribers.ToArray();
            }
            foreach (Action<TPayload> a in snapshot)
            {
                a(payload);
            }
        }
    }
}
