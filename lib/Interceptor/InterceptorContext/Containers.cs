/*
 * Builds the lazy object graph shared by an interceptor's transport agents: loggers, resources,
 * the object store, the fallback manager, the result handler, the header setter, a delay counter
 * and the message processor. Every member is a singleton factory from the container, so an object
 * is created on its first request and reused after that. The message processor pairs a proxy to
 * the scanning service with an emergency processor made by the derived class. The eager
 * initializer, once run, forces the logger, the object store and the processor into existence.
 */
using System;
using Common.Configuration;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.PerformanceCounters;
using Enterprise.Common.Services;
using Enterprise.ObjectStore;
using Enterprise.ObjectStore.EnterpriseStore.Containers.EventsContainers;
using InterceptorContext.Controllers;
using InterceptorContext.FallbackServices;

namespace InterceptorContext.Containers
{
    /// <summary>
    /// Lazy singletons shared by an interceptor's transport agents. What must exist before the
    /// first message is registered with the eager objects initializer.
    /// </summary>
    public abstract class InterceptorContainerBase<T> where T : class
    {
        /// <summary>
        /// Each field holds a factory, not an object, so nothing is built until it is first asked
        /// for.
        /// </summary>
        private readonly Func<T> _processor;
        private readonly Func<IMessageProcessingResultHandler> _messageProcessingResultHandler;
        private readonly Func<IServerInfoHeaderSetter> _serverInfoHeaderSetter;
        private readonly Func<IStopwatchCounter> _delayCounter;
        private readonly Func<IFallbackManager> _fallbackManager;
        private readonly Func<IComponentLogger<RemoteProviderEvent>> _remoteProviderLogger;

        protected InterceptorContainerBase(ILiteContainer container, IEagerObjectsInitializer eagerObjectsInitializer, string componentId,
            string counterDescriptor, Func<ILiteContainer, InterceptorLoggerEventsContainer> createEventsContainer)
        {
            // The events container is created once and serves both the component logger and the
            // remote provider logger.
            var eventsContainer = container.RegisterSingleton(() => createEventsContainer(container));
            ComponentLogger = container.RegisterSingleton(() => eventsContainer().GetComponentLogger(componentId));
            _remoteProviderLogger = container.RegisterSingleton(() => eventsContainer().GetRemoteProviderLogger(componentId));
            ResourceProvider = container.RegisterSingleton<IResourceProvider>(() => new ResourceProvider());
            // Resolving the store creates its folder from configuration, so the path is read at
            // first use, not at construction.
            ObjectStore = container.RegisterSingleton<IObjectStore>(() => new FileObjectStore(InterceptorConfiguration.ObjectStorePath));
            _fallbackManager = container.RegisterSingleton<IFallbackManager>(() => new FallbackManager());
            _messageProcessingResultHandler = container.RegisterSingleton<IMessageProcessingResultHandler>(() => new MessageProcessingResultHandler());
            _serverInfoHeaderSetter = container.RegisterSingleton<IServerInfoHeaderSetter>(() => new ServerInfoHeaderSetter());
            _delayCounter = container.RegisterSingleton<IStopwatchCounter>(() => new StopwatchCounter(counterDescriptor));
            // The abstract factory methods run inside this lazy factory, only when the processor
            // is first resolved, so they never run during base construction before the derived
            // constructor has set its own state.
            _processor = container.RegisterSingleton(() => CreateFallbackingMessageProcessor(
                new FallbackServiceArguments<T>(
                    RemoteServiceProxy.Create<T>(InterceptorConfiguration.ServiceAddress),
                    CreateEmergencyMessageProcessor(),
                    _fallbackManager(),
                    _remoteProviderLogger(),
                    ResourceProvider())));

            // Running these at start-up moves folder creation and processor setup ahead of the
            // first message; a failure there surfaces at initialization.
            eagerObjectsInitializer.Register(() =>
            {
                ComponentLogger();
                ObjectStore();
                _processor();
            });
        }

        public Func<IComponentLogger> ComponentLogger { get; }
        public Func<IResourceProvider> ResourceProvider { get; }
        public Func<IObjectStore> ObjectStore { get; }

        /// <summary>
        /// Every access goes through the singleton factory and returns the same instance.
        /// </summary>
        public T MessageProcessor => _processor();
        public IMessageProcessingResultHandler MessageProcessingResultHandler => _messageProcessingResultHandler();
        public IServerInfoHeaderSetter ServerInfoHeaderSetter => _serverInfoHeaderSetter();
        public IStopwatchCounter DelayCounter => _delayCounter();
        public IFallbackManager FallbackManager => _fallbackManager();
        public IComponentLogger<RemoteProviderEvent> RemoteProviderLogger => _remoteProviderLogger();

        /// <summary>
        /// Supplies the processor used when the scanning service cannot be reached.
        /// </summary>
        protected abstract T CreateEmergencyMessageProcessor();

        /// <summary>
        /// Combines the remote proxy and the emergency processor, passed in together with the
        /// fallback manager, remote logger and resource provider.
        /// </summary>
        protected abstract T CreateFallbackingMessageProcessor(FallbackServiceArguments<T> arguments);
    }
}
