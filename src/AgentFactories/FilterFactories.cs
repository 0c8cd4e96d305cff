/*
 * Factories that the transport host instantiates to create the three agents. Each factory builds
 * its own container in its constructor and then runs the eager initializer, so every agent from
 * one factory shares that container's services. CreateAgent wraps the host server in an adapter,
 * builds a filter from container services, and wraps the filter in an agent adapter that forwards
 * host events to it.
 */
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Transport.Antispam.Routing;
using Transport.Antispam.Smtp;
using Transport.Antivirus;
using Transport.Containers;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    /// <summary>
    /// Loaded by the host: the routing antivirus agent.
    /// </summary>
    public sealed class RoutingAntivirusFilterFactory : RoutingFilterFactoryBase
    {
        private readonly RoutingAntivirusContainer _container;

        public RoutingAntivirusFilterFactory()
        {
            var eagerObjectsInitializer = new EagerObjectsInitializer();
            _container = new RoutingAntivirusContainer(new LiteContainer(), eagerObjectsInitializer);
            // Runs after the container constructor, so the registrations it made are in place
            // before the initializer runs.
            eagerObjectsInitializer.Initialize();
        }

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // The routing filter comes from the base class's CreateAgentSafely with the wrapped
            // server; the agent adapter then subscribes it to the submitted and categorized
            // events.
            return new RoutingAgentAdapter(CreateAgentSafely(new SmtpServerAdapter(server)), _container.ComponentLogger());
        }

        protected override IRoutingAgent GetAgent(ISmtpServer smtpServer)
        {
            // The logger, resource provider and object store are fetched by calling container
            // methods, and the rest through properties; only the antivirus filter takes the vendor
            // name and the object store.
            return new RoutingAntivirusFilter(smtpServer, _container.VendorName, _container.ComponentLogger(),
                _container.MessageProcessor, _container.MessageProcessingResultHandler, _container.ContentProviderFactory,
                _container.DelayCounter, _container.ResourceProvider(), _container.ObjectStore(), _container.ServerInfoHeaderSetter);
        }
    }

    /// <summary>
    /// Loaded by the host: the routing antispam agent.
    /// </summary>
    public sealed class RoutingAntispamFilterFactory : RoutingFilterFactoryBase
    {
        private readonly RoutingAntispamContainer _container;

        public RoutingAntispamFilterFactory()
        {
            var eagerObjectsInitializer = new EagerObjectsInitializer();
            _container = new RoutingAntispamContainer(new LiteContainer(), eagerObjectsInitializer);
            eagerObjectsInitializer.Initialize();
        }

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new RoutingAgentAdapter(CreateAgentSafely(new SmtpServerAdapter(server)), _container.ComponentLogger());
        }

        protected override IRoutingAgent GetAgent(ISmtpServer smtpServer)
        {
            // Unlike the antivirus filter, this one also takes the content reputation service and
            // the multipart content factory.
            return new RoutingAntispamFilter(smtpServer, _container.ComponentLogger(), _container.MessageProcessor,
                _container.MessageProcessingResultHandler, _container.ContentProviderFactory, _container.DelayCounter,
                _container.ContentReputationService, _container.MultipartContentProviderFactory, _container.ResourceProvider(),
                _container.ServerInfoHeaderSetter);
        }
    }

    /// <summary>
    /// Loaded by the host: the antispam agent at SMTP end of data.
    /// </summary>
    public sealed class SmtpAntispamFilterFactory : SmtpReceiveAgentFactory
    {
        private readonly SmtpAntispamContainer _container;

        public SmtpAntispamFilterFactory()
        {
            var eagerObjectsInitializer = new EagerObjectsInitializer();
            _container = new SmtpAntispamContainer(new LiteContainer(), eagerObjectsInitializer);
            eagerObjectsInitializer.Initialize();
        }

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            // The SMTP filter is built directly, without CreateAgentSafely, and the adapter hooks
            // it to the end of data event.
            var filter = new SmtpAntispamFilter(new SmtpServerAdapter(server), _container.ComponentLogger(), _container.MessageProcessor,
                _container.MessageProcessingResultHandler, _container.ContentProviderFactory, _container.ResourceProvider(),
                _container.DelayCounter, _container.ServerInfoHeaderSetter);
            return new SmtpReceiveAgentAdapter(filter, _container.ComponentLogger());
        }
    }
}
