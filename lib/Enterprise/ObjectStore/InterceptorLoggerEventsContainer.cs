/*
 * Gives out one logger per component id, made lazily and reused. Each id is mapped to a singleton
 * factory from the container, so repeated calls for the same id return the same logger instance.
 */
using System;
using System.Collections.Concurrent;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.Logging;
using Enterprise.Common.Services;

namespace Enterprise.ObjectStore.EnterpriseStore.Containers.EventsContainers
{
    public sealed class InterceptorLoggerEventsContainer
    {
        private readonly ILiteContainer _container;
        private readonly ConcurrentDictionary<string, Func<IComponentLogger>> _componentLoggers =
            new ConcurrentDictionary<string, Func<IComponentLogger>>();
        private readonly ConcurrentDictionary<string, Func<IComponentLogger<RemoteProviderEvent>>> _remoteProviderLoggers =
            new ConcurrentDictionary<string, Func<IComponentLogger<RemoteProviderEvent>>>();

        public InterceptorLoggerEventsContainer(ILiteContainer container)
        {
            _container = container;
        }

        public IComponentLogger GetComponentLogger(string componentId)
        {
            // GetOrAdd may run its value factory more than once under a race, but only one factory
            // is stored; since that factory builds nothing until invoked, only one logger per id
            // is ever created.
            return _componentLoggers.GetOrAdd(componentId,
                id => _container.RegisterSingleton<IComponentLogger>(() => new ComponentLogger<EventSeverity>(id)))();
        }

        public IComponentLogger<RemoteProviderEvent> GetRemoteProviderLogger(string componentId)
        {
            return _remoteProviderLoggers.GetOrAdd(componentId,
                id => _container.RegisterSingleton<IComponentLogger<RemoteProviderEvent>>(
                    () => new ComponentLogger<RemoteProviderEvent>(id + ".RemoteProvider")))();
        }
    }
}
