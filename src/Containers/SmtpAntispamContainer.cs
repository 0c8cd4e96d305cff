/*
 * Registers a singleton factory for multipart stored-message content under the antispam transport
 * agent's component ID, and exposes that factory through a property that invokes the registered
 * delegate on each read.
 */
using System;
using Enterprise.Common.LiteContainer;
using Enterprise.Common;
using Enterprise.ObjectStore.EnterpriseStore.Containers.EventsContainers;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Microsoft.Exchange.Data.Transport.Smtp;
using InterceptorContext.Containers;	
using Common.PerformanceCounters;
using Common;

namespace Transport.Containers
{
	public sealed class SmtpAntispamContainer : AntispamInterceptorContainerBase
	{
		#region Fields

		private const string ComponentId = "AntispamTransportAgent";
		private readonly Func<IStoredMultipartMessageContentFactory> _contentProviderFactory;

		#endregion

		public SmtpAntispamContainer(ILiteContainer container, IEagerObjectsInitializer eagerObjectsInitializer) :
			base(container, eagerObjectsInitializer, ComponentId)
		{
			// ComponentLogger and ObjectStore are read inside the lambda, so their values are
			// taken when the delegate builds the factory, not when this constructor runs.
			_contentProviderFactory = container.RegisterSingleton<IStoredMultipartMessageContentFactory>(() =>
				new StoredMultipartMessageContentFactory(ComponentLogger.Invoke(), ObjectStore, false)
			);
		}

		#region Public Properties

		public IStoredMultipartMessageContentFactory ContentProviderFactory
		{
			get { return _contentProviderFactory.Invoke(); }
		}

		#endregion
	}
}
