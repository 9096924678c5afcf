// Stand-in for Microsoft.Practices.CompositeUI, the application framework that hands the engine
// its services: a work item with its parent chain and a collection of services by type.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.CompositeUI
{
    /// <summary>
    /// A work item of the application: its services, and the work item at the top of its parent chain.
    /// </summary>
    public class WorkItem
    {
        private readonly WorkItem _parent;

        public WorkItem(WorkItem parent = null)
        {
            _parent = parent;
            Services = new ServiceCollection();
        }

        public ServiceCollection Services { get; private set; }

        public WorkItem RootWorkItem
        {
            get { return _parent == null ? this : _parent.RootWorkItem; }
        }
    }

    /// <summary>
    /// The services of a work item, one for each type it is registered under.
    /// </summary>
    public class ServiceCollection
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Add<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public T Get<T>()
        {
            return Get<T>(false);
        }

        public T Get<T>(bool ensureExists)
        {
            object service;
            if (_services.TryGetValue(typeof(T), out service))
            {
                return (T)service;
            }
            if (ensureExists)
            {
                throw new InvalidOperationException("Service " + typeof(T).Name + " is not registered.");
            }
            return default(T);
        }
    }

    /// <summary>
    /// Marks a property that the framework fills with a service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ServiceDependencyAttribute : Attribute
    {
    }
}
