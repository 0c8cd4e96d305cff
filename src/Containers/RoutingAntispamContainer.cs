/*
 * Registers the routing antispam agent's three extra services as singletons in the shared
 * container. Each is exposed through a property that calls the delegate the registration returned.
 */
using System;
using Common.Configuration;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using InterceptorContext.ContentReputation;
using InterceptorContext.Controllers;
using Transport.Antispam;

namespace Transport.Containers
{
	/// <summary>
	/// Container for the routing antispam agent: quarantine releases and outbound scanning.
	/// </summary>
	public sealed class RoutingAntispamContainer : AntispamInterceptorContainerBase
	{
		private const string ComponentId = "RoutingAntispamTransportAgent";
		private readonly Func<IStoredMessageContentFactory> _contentProviderFactory;
		private readonly Func<IStoredMultipartMessageContentFactory> _multipartContentProviderFactory;
		private readonly Func<IContentReputationService> _contentReputationService;

		public RoutingAntispamContainer(ILiteContainer container, IEagerObjectsInitializer eagerObjectsInitializer) :
			base(container, eagerObjectsInitializer, ComponentId)
		{
			// The factory lambdas read ObjectStore, ComponentLogger and ResourceProvider from the
			// base only when they run, not while this constructor executes.
			_contentProviderFactory = container.RegisterSingleton<IStoredMessageContentFactory>(() =>
				new StoredMessageContentFactory(ObjectStore));
			_multipartContentProviderFactory = container.RegisterSingleton<IStoredMultipartMessageContentFactory>(() =>
				new StoredMultipartMessageContentFactory(ComponentLogger.Invoke(), ObjectStore, true));
			// The remote reputation proxy points at the configured service address and is wrapped
			// with the base container's fallback manager and remote-provider logger.
			_contentReputationService = container.RegisterSingleton<IContentReputationService>(() =>
				new ContentReputationServiceFallbackWrapper(
					RemoteServiceProxy.Create<IContentReputationService>(InterceptorConfiguration.ServiceAddress),
					FallbackManager, RemoteProviderLogger, ResourceProvider.Invoke()));
		}

		public IStoredMessageContentFactory ContentProviderFactory
		{
			// Each read goes through the registered delegate instead of a cached field.
			get { return _contentProviderFactory.Invoke(); }
		}

		public IStoredMultipartMessageContentFactory MultipartContentProviderFactory
		{
			get { return _multipartContentProviderFactory.Invoke(); }
		}

		public IContentReputationService ContentReputationService
		{
			get { return _contentReputationService.Invoke(); }
		}
	}
}
