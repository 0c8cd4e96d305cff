/*
 * Bundles what a fallback call needs: the remote and emergency implementations of one service
 * interface, the manager that chooses between them, and the logger and resources used to report a
 * switch. InvokeSafely hands the manager two closures over the same caller delegate, so one
 * request reaches whichever implementation is used.
 */
using System;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Services;

namespace InterceptorContext.FallbackServices
{
    public sealed class FallbackServiceArguments<T>
    {
        public FallbackServiceArguments(T remoteService, T emergencyService, IFallbackManager fallbackManager,
            IComponentLogger<RemoteProviderEvent> remoteProviderLogger, IResourceProvider resourceProvider)
        {
            RemoteService = remoteService;
            EmergencyService = emergencyService;
            FallbackManager = fallbackManager;
            RemoteProviderLogger = remoteProviderLogger;
            ResourceProvider = resourceProvider;
        }

        public T RemoteService { get; }
        public T EmergencyService { get; }
        public IFallbackManager FallbackManager { get; }
        public IComponentLogger<RemoteProviderEvent> RemoteProviderLogger { get; }
        public IResourceProvider ResourceProvider { get; }

        /// <summary>
        /// Calls the remote service, and the emergency one when the remote can't be reached.
        /// </summary>
        public TResult InvokeSafely<TResult>(Func<T, TResult> call)
        {
            // The exception fills the placeholders of the localized connection-lost text, and the
            // result is logged as a switch-to-local event.
            return FallbackManager.InvokeSafely(
                () => call(RemoteService),
                () => call(EmergencyService),
                SwitchToFallbackExceptions.IsStandardSwitchToFallbackException,
                exception => { RemoteProviderLogger.Write(string.Format(ResourceProvider.GetString_Server_ConnectionLost(), exception), RemoteProviderEvent.SwitchToLocal); },
                false);
        }
    }
}
