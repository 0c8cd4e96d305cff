/*
 * Wires the antivirus transport interceptor into a lightweight container. The base class is given
 * the component name, the antivirus counter set and a factory for its logger events container. The
 * constructor registers a stored-message content factory and the vendor stamp name as singletons,
 * and the properties return them by invoking the registered delegates. Two overrides supply the
 * processors the base class uses when normal processing is unavailable: an emergency processor
 * that drops messages, and a fallback processor built from the base's arguments.
 */
using System;
using Enterprise.Common.LiteContainer;
using Enterprise.ObjectStore.EnterpriseStore.Containers.EventsContainers;
using Enterprise.Common.LiteContainer.EagerInitialization;
using InterceptorContext.Containers;
using InterceptorContext;
using InterceptorContext.Controllers;
using Common.PerformanceCounters;
using Common.Configuration;
using Common;
using Transport.Antivirus;
using InterceptorContext.FallbackServices;
using Enterprise.Common.Localizing;

namespace Transport.Containers
{
	public sealed class RoutingAntivirusContainer : InterceptorContainerBase<IAntivirusTransportProcessor>
	{
		#region Fields

		private readonly Func<string> _vendorName;
		private readonly Func<IStoredMessageContentFactory> _contentProviderFactory;

		#endregion
		public RoutingAntivirusContainer(ILiteContainer container, IEagerObjectsInitializer eagerObjectsInitializer) :
			base(container, eagerObjectsInitializer, "AntivirusTransportAgent",
				InterceptorCounterDescriptors.TransportAntivirus, liteContainer => new InterceptorLoggerEventsContainer(liteContainer))
		{
			_contentProviderFactory = container.RegisterSingleton<IStoredMessageContentFactory>(() =>
				new StoredMessageContentFactory(base.ObjectStore)
			);

			_vendorName = container.RegisterSingleton(
				() => ResourcesBrandInvariantResourceProviderHelper.GetString_Antivirus_StampVendorName(ResourceProvider.Invoke()));
		}

		#region Public Properties

		public IStoredMessageContentFactory ContentProviderFactory
		{
			get { return _contentProviderFactory.Invoke(); }
		}

		public string VendorName
		{
			get { return _vendorName.Invoke(); }
		}

		#endregion

		#region Create

		protected override IAntivirusTransportProcessor CreateEmergencyMessageProcessor()
		{
			// The resource provider is wrapped in a lambda, so it is invoked only when the
			// processor calls it, not when the processor is created.
			return new EmergencyAntivirusTransportProcessor(FilterAction.Drop, () => ResourceProvider.Invoke());
		}

		protected override IAntivirusTransportProcessor CreateFallbackingMessageProcessor(
			FallbackServiceArguments<IAntivirusTransportProcessor> arguments)
		{
			return new AntivirusTransportFallbackProcessor(arguments);
		}

		#endregion
	}
}
