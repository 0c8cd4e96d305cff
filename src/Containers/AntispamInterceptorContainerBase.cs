/*
 * Specializes the generic interceptor container for antispam. It passes the antispam counter
 * descriptors and the logger events container to the base, and supplies the emergency and fallback
 * processors that the base requests.
 */
using Common.PerformanceCounters;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.ObjectStore.EnterpriseStore.Containers.EventsContainers;
using InterceptorContext;
using InterceptorContext.Containers;
using InterceptorContext.FallbackServices;
using Transport.Antispam;

namespace Transport.Containers
{
	/// <summary>
	/// Base container of the antispam agents: when the service is down, mail is let through.
	/// </summary>
	public abstract class AntispamInterceptorContainerBase : InterceptorContainerBase<IAntispamTransportProcessor>
	{
		protected AntispamInterceptorContainerBase(ILiteContainer container, IEagerObjectsInitializer eagerObjectsInitializer, string componentId) :
			base(container, eagerObjectsInitializer, componentId,
				InterceptorCounterDescriptors.TransportAntispam, liteContainer => new InterceptorLoggerEventsContainer(liteContainer))
		{
		}

		protected override IAntispamTransportProcessor CreateEmergencyMessageProcessor()
		{
			// The resource provider is passed as a lambda, so it is resolved each time the
			// emergency processor calls it rather than at creation.
			return new EmergencyAntispamTransportProcessor(FilterAction.Accept, () => ResourceProvider.Invoke());
		}

		protected override IAntispamTransportProcessor CreateFallbackingMessageProcessor(
			FallbackServiceArguments<IAntispamTransportProcessor> arguments)
		{
			return new AntispamTransportFallbackProcessor(arguments);
		}
	}
}
