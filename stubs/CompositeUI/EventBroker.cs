// Stand-in for the Composite UI Application Block (CAB) event broker: topic attributes and a synchronous broker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Practices.CompositeUI.EventBroker
{
    public enum PublicationScope
    {
        Global,
        WorkItem,
        Descendants
    }

    public enum ThreadOption
    {
        Publisher,
        Background,
        UserInterface
    }

    [AttributeUsage(AttributeTargets.Event, AllowMultiple = true)]
    public class EventPublicationAttribute : Attribute
    {
        public EventPublicationAttribute(string topic) : this(topic, PublicationScope.Global)
        {
        }

        /// <summary>
        /// The scope argument is ignored in this stub, so every subscriber registered with the same
        /// work item receives the topic; in CAB, the WorkItem and Descendants scopes limit delivery
        /// to that work item or its descendants.
        /// </summary>
        public EventPublicationAttribute(string topic, PublicationScope scope)
        {
            Topic = topic;
        }

        internal string Topic { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic) : this(topic, ThreadOption.Publisher)
        {
        }

        public EventSubscriptionAttribute(string topic, ThreadOption threadOption)
        {
            Topic = topic;
            Thread = threadOption;
        }

        internal string Topic { get; }

        /// <summary>Accepted only; every subscriber runs in the publisher's thread.</summary>
        public ThreadOption Thread { get; set; }
    }

    /// <summary>Wires each [EventPublication] event of a registered object to every [EventSubscription] method of the same topic, synchronously.</summary>
    internal class Broker
    {
        readonly List<object> _objects = new List<object>();
        readonly List<Tuple<string, object, MethodInfo>> _subscriptions = new List<Tuple<string, object, MethodInfo>>();

        public void Register(object item)
        {
            if (item == null || _objects.Any(o => ReferenceEquals(o, item)))
                return;
            _objects.Add(item);
            foreach (var method in item.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                foreach (EventSubscriptionAttribute subscription in method.GetCustomAttributes(typeof(EventSubscriptionAttribute), true))
                    _subscriptions.Add(Tuple.Create(subscription.Topic, item, method));
            for (var type = item.GetType(); type != null; type = type.BaseType)
                foreach (var ev in type.GetEvents(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    foreach (EventPublicationAttribute publication in ev.GetCustomAttributes(typeof(EventPublicationAttribute), false))
                    {
                        var topic = publication.Topic;
                        // A (object, object) closure binds to any EventHandler<TArgs> of a reference type TArgs.
                        Action<object, object> fire = (sender, e) => Fire(topic, item, e);
                        var handler = Delegate.CreateDelegate(ev.EventHandlerType, fire.Target, fire.Method);
                        CompositeUI.WorkItem.Invoke(ev.GetAddMethod(true), item, new object[] { handler });
                    }
        }

        void Fire(string topic, object publisher, object args)
        {
            foreach (var subscription in _subscriptions.Where(s => s.Item1 == topic).ToList())
                CompositeUI.WorkItem.Invoke(subscription.Item3, subscription.Item2, new[] { publisher, args });
        }
    }
}
