// Stand-in for the Composite UI Application Block (CAB) and ObjectBuilder: work item, services, items, module base and object building.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Practices.CompositeUI.EventBroker;
using Microsoft.Practices.ObjectBuilder;

namespace Microsoft.Practices.ObjectBuilder
{
    /// <summary>Marks the constructor the builder uses.</summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class InjectionConstructorAttribute : Attribute
    {
    }
}

namespace Microsoft.Practices.CompositeUI
{
    /// <summary>Marks a constructor parameter or settable property that the builder fills from the work item's services.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public class ServiceDependencyAttribute : Attribute
    {
    }

    public class ModuleInit
    {
        public virtual void Load()
        {
        }

        public virtual void AddServices()
        {
        }
    }

    public class WorkItem
    {
        readonly Broker _broker = new Broker();

        public WorkItem()
        {
            Services = new ServiceCollection(this);
            Items = new ManagedObjectCollection(this);
        }

        public ServiceCollection Services { get; }

        public ManagedObjectCollection Items { get; }

        internal void Register(object item)
        {
            _broker.Register(item);
        }

        /// <summary>Creates the object, hands it to <paramref name="created"/> (so a dependency cycle finds it), fills its dependencies and registers it with the event broker.</summary>
        internal object Build(Type type, Action<object> created)
        {
            var ctor = type.GetConstructors().FirstOrDefault(c => c.IsDefined(typeof(InjectionConstructorAttribute), false)) ?? type.GetConstructor(Type.EmptyTypes);
            if (ctor == null)
                throw new InvalidOperationException(type + " has no [InjectionConstructor] and no public parameterless constructor.");
            var instance = Invoke(ctor, null, ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            created(instance);
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                if (property.GetSetMethod() != null && Attribute.IsDefined(property, typeof(ServiceDependencyAttribute), true))
                    Invoke(property.GetSetMethod(), instance, new[] { Resolve(property.PropertyType) });
            Register(instance);
            return instance;
        }

        object Resolve(Type type)
        {
            return type == typeof(WorkItem) ? this : Services.Get(type, true);
        }

        /// <summary>Calls a constructor or method through reflection, rethrowing what the callee threw.</summary>
        internal static object Invoke(MethodBase method, object target, object[] args)
        {
            try
            {
                return method is ConstructorInfo ctor ? ctor.Invoke(args) : method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    public class ServiceCollection
    {
        readonly WorkItem _workItem;
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        readonly Dictionary<Type, Type> _onDemand = new Dictionary<Type, Type>();

        internal ServiceCollection(WorkItem workItem)
        {
            _workItem = workItem;
        }

        public void Add<TService>(TService service)
        {
            // Adding a second service of the same type silently replaces the first in this stub,
            // whereas CAB's ServiceCollection.Add throws an ArgumentException.
            _services[typeof(TService)] = service;
            _workItem.Register(service);
        }

        /// <summary>Builds a TService now and registers it as TRegisterAs.</summary>
        public TService AddNew<TService, TRegisterAs>()
        {
            return (TService)_workItem.Build(typeof(TService), o => _services[typeof(TRegisterAs)] = o);
        }

        /// <summary>Registers TService as TRegisterAs; it is built on the first Get.</summary>
        public void AddOnDemand<TService, TRegisterAs>()
        {
            _onDemand[typeof(TRegisterAs)] = typeof(TService);
        }

        public TService Get<TService>()
        {
            return Get<TService>(false);
        }

        public TService Get<TService>(bool ensureExists)
        {
            return (TService)Get(typeof(TService), ensureExists);
        }

        public object Get(Type serviceType, bool ensureExists)
        {
            if (!_services.TryGetValue(serviceType, out var service) && _onDemand.TryGetValue(serviceType, out var type))
            {
                _onDemand.Remove(serviceType);
                service = _workItem.Build(type, o => _services[serviceType] = o);
            }
            // A missing required service throws InvalidOperationException in this stub, where CAB
            // throws its ServiceMissingException.
            if (service == null && ensureExists)
                throw new InvalidOperationException("Service " + serviceType + " is not registered.");
            return service;
        }
    }

    public class ManagedObjectCollection
    {
        readonly WorkItem _workItem;
        readonly List<object> _items = new List<object>();

        internal ManagedObjectCollection(WorkItem workItem)
        {
            _workItem = workItem;
        }

        public T AddNew<T>()
        {
            return (T)_workItem.Build(typeof(T), _items.Add);
        }

        public void Add(object item)
        {
            // This stub only stores the object and registers it with the event broker, leaving its
            // [ServiceDependency] properties unset, whereas CAB builds up an object added to
            // Items.
            _items.Add(item);
            _workItem.Register(item);
        }
    }
}
