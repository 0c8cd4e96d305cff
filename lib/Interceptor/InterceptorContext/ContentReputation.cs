/*
 * The contract for checking a stored message's content reputation, and its result: an action to
 * continue, defer or rescan, with a defer period and client details.
 */
using System;

namespace InterceptorContext.ContentReputation
{
    public interface IContentReputationService
    {
        MessageContentReputationAnalyzingResult AnalyzeMessageContentReputation(Guid quarantineId);
    }

    public enum MessageContentReputationAction
    {
        Continue,
        Defer,
        Rescan
    }

    public sealed class MessageContentReputationAnalyzingResult
    {
        public MessageContentReputationAction Action { get; set; }
        public TimeSpan DeferPeriod { get; set; }
        public string HeloDomain { get; set; }
        public string ClientAddress { get; set; }

        /// <summary>
        /// The result has Continue as its action, a zero defer period and null HELO and client
        /// address.
        /// </summary>
        public static MessageContentReputationAnalyzingResult CreateToSkipMessage()
        {
            return new MessageContentReputationAnalyzingResult { Action = MessageContentReputationAction.Continue };
        }
    }
}
