/*
 * Wraps a content reputation service so that a failed call yields a skip result instead of an
 * error. The call runs through the fallback manager with the real service call as the primary
 * action and a local action that logs a warning and returns a skip-message result. The standard
 * switch-to-fallback predicate classifies exceptions, and the exception callback logs a lost
 * connection under the SwitchToLocal event.
 */
using System;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Services;
using InterceptorContext.ContentReputation;

namespace Transport.Antispam
{
  public sealed class ContentReputationServiceFallbackWrapper : IContentReputationService
  {
    private readonly IContentReputationService _contentReputationService;
    private readonly IFallbackManager _fallbackManager;
    private readonly IComponentLogger<RemoteProviderEvent> _logger;
    private readonly IResourceProvider _resourceProvider;

    public ContentReputationServiceFallbackWrapper(
      IContentReputationService contentReputationService, IFallbackManager fallbackManager, IComponentLogger<RemoteProviderEvent> logger, IResourceProvider resourceProvider)
    {
      _contentReputationService = contentReputationService;
      _fallbackManager = fallbackManager;
      _logger = logger;
      _resourceProvider = resourceProvider;
    }

    public MessageContentReputationAnalyzingResult AnalyzeMessageContentReputation(Guid quarantineId)
    {
      return _fallbackManager.InvokeSafely(
        () => _contentReputationService.AnalyzeMessageContentReputation(quarantineId),
        () =>
        {
          // The quarantine id in the warning identifies which message went unanalyzed.
          _logger.Write(EventSeverity.Warning, string.Format("Server is not accessible. Message {0} was skipped.", quarantineId));
          return MessageContentReputationAnalyzingResult.CreateToSkipMessage();
        },
        SwitchToFallbackExceptions.IsStandardSwitchToFallbackException,
        exception => { _logger.Write(string.Format(_resourceProvider.GetString_Server_ConnectionLost(), exception), RemoteProviderEvent.SwitchToLocal); },
        false
      );
    }
  }
}
