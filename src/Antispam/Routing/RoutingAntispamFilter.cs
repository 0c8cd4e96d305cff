/*
 * Runs antispam checks at routing level through two hooks. Submitted messages that arrived from a
 * file and carry a quarantine-id header are checked with the content reputation service and then
 * continued, deferred or rescanned. Categorized messages are always scanned as outbound. Both
 * scans build stored content and a RoutingAntispamMessage, then meet in Process, which sends them
 * to the antispam processor, stamps the server info header and passes the result to the result
 * handler. The base class gets this filter's logger and exception text through two overrides.
 */
using System;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Enterprise.Common.PerformanceCounters;
using InterceptorContext;
using InterceptorContext.ContentReputation;
using InterceptorContext.MessageProperties;
using Microsoft.Exchange.Data.Transport;
using Transport.Interfaces;
using DeliveryMethod = Microsoft.Exchange.Data.Transport.DeliveryMethod;

namespace Transport.Antispam.Routing
{
    public sealed class RoutingAntispamFilter : RoutingFilterBase
    {
        private readonly IAntispamTransportProcessor _antispamMessageProcessor;
        private readonly IComponentLogger _componentLogger;
        private readonly IMessageProcessingResultHandler _messageProcessingResultHandler;
        private readonly IContentReputationService _contentReputationService;
        /// <summary>
        /// Builds content with part ids and attachments for outbound scans. The factory below it
        /// builds content for quarantine rescans.
        /// </summary>
        private readonly IStoredMultipartMessageContentFactory _multipartMessageContentFactory;
        private readonly IStoredMessageContentFactory _contentProviderFactory;
        private readonly IResourceProvider _resourceProvider;
        private readonly IServerInfoHeaderSetter _serverInfoHeaderSetter;

        public RoutingAntispamFilter(
            ISmtpServer smtpServer,
            IComponentLogger componentLogger,
            IAntispamTransportProcessor antispamMessageProcessor,
            IMessageProcessingResultHandler messageProcessingResultHandler,
            IStoredMessageContentFactory contentProviderFactory,
            IStopwatchCounter delayCounter,
            IContentReputationService contentReputationService,
            IStoredMultipartMessageContentFactory multipartMessageContentFactory,
            IResourceProvider resourceProvider,
            IServerInfoHeaderSetter serverInfoHeaderSetter) 
            : base(smtpServer, delayCounter)
        {
            _componentLogger = componentLogger;
            _messageProcessingResultHandler = messageProcessingResultHandler;
            _contentProviderFactory = contentProviderFactory;
            _contentReputationService = contentReputationService;
            _multipartMessageContentFactory = multipartMessageContentFactory;
            _antispamMessageProcessor = antispamMessageProcessor;
            _resourceProvider = resourceProvider;
            _serverInfoHeaderSetter = serverInfoHeaderSetter;
        }

        protected override IComponentLogger GetLogger()
        {
            return _componentLogger;
        }

        /// <summary>
        /// The resource string takes the full exception text first and the message subject second.
        /// </summary>
        protected override string GetLoggerExceptionMessage(string messageSubject, Exception exception)
        {
            return _resourceProvider.GetString_Interceptor_Transport_Antispam_Exception(exception.ToString(), messageSubject);
        }

        protected override void SubmittedMessageHandlerCore(ISubmittedMessageEventSource source, IMailItem mailItem)
        {
            // Only messages whose inbound origin is a file are checked; any other message leaves
            // this handler untouched.
            if (mailItem.InboundMessageOrigin != DeliveryMethod.File)
            {
                return;
            }

            Guid quarantineId;
            // Messages without a parsable quarantine-id header are left alone.
            if (!TryGetMessageQuarantineId(mailItem.Message, out quarantineId))
            {
                return;
            }

            // The reputation verdict on the quarantined content decides the next step. A Rescan
            // verdict also carries the HELO domain and client address to rescan with.
            var analyzingResult = _contentReputationService.AnalyzeMessageContentReputation(quarantineId);
            switch (analyzingResult.Action)
            {
                case MessageContentReputationAction.Continue:
                {
                    // no action
                    break;
                }
                case MessageContentReputationAction.Defer:
                {
                    source.Defer(analyzingResult.DeferPeriod);

                    break;
                }
                case MessageContentReputationAction.Rescan:
                {
                    RescanQuarantinedMessage(source, mailItem, analyzingResult.HeloDomain, analyzingResult.ClientAddress);

                    break;
                }
                // An action outside the three handled values throws rather than passing the
                // message.
                default:
                {
                    throw new InvalidEnumValueException(analyzingResult.Action);
                }
            }
        }

        /// <summary>
        /// Every categorized message is scanned as outbound, with no origin or header check.
        /// </summary>
        protected override void CategorizedMessageHandlerCore(IMessageSource source, IMailItem mailItem)
        {
            ScanOutboundMessage(source, mailItem);
        }
        private void RescanQuarantinedMessage(
            ISubmittedMessageEventSource source,
            IMailItem mailItem,
            string heloDomain,
            string clientAddress)
        {
            // The stored content is disposed only after Process returns, so it stays available
            // while the result handler runs.
            using (var storedMessageContent = _contentProviderFactory.CreateStoredMessageContentForQuarantine(mailItem))
            {
                // Rescans get no part ids or attachments and take their size from the MIME stream
                // length. They are flagged as coming from quarantine.
                var message = new RoutingAntispamMessage(
                    mailItem,
                    SmtpServer.Name,
                    heloDomain,
                    clientAddress,
                    new Guid[0],
                    new AntispamMessageAttachment[0],
                    mailItem.MimeStreamLength,
                    true);

                Process(source, storedMessageContent, message);
            }
        }
        private void ScanOutboundMessage(IMessageSource source, IMailItem mailItem)
        {
            // Part ids, the attachment list and the size all come from the multipart content built
            // for this mail item.
            using (var storedMessageContent = _multipartMessageContentFactory.Create(mailItem))
            {
                // Outbound scans pass an empty HELO domain and client address and are not flagged
                // as coming from quarantine.
                var message = new RoutingAntispamMessage(
                    mailItem,
                    SmtpServer.Name,
                    string.Empty,
                    string.Empty,
                    storedMessageContent.PartIds,
                    storedMessageContent.Attachments,
                    storedMessageContent.Size,
                    false);

                Process(source, storedMessageContent, message);
            }
        }
        private void Process(
            IMessageSource source, 
            IStoredMessageContent content,
            RoutingAntispamMessage originalMessage)
        {
            // The processor receives only the stored content id and a property snapshot of the
            // message, not the mail item itself.
            var processorResult = _antispamMessageProcessor.Process(
                    new AntispamTransportProcessorRequest(
                        content.Id,
                        new AntispamTransportMessageProperties(originalMessage)));

            var result = new MessageProcessingResult<AntispamTransportMessageChangedPropertySet>(
                processorResult.ModifiedProperties,
                processorResult.ProcessResult);

            // The server info header is stamped after processing and before the handler runs,
            // whatever the verdict.
            _serverInfoHeaderSetter.SetServerInfoHeader(originalMessage);

            // Changed properties are applied only if the handler invokes the callback. The routing
            // event source is passed wrapped in RoutingMessageSource.
            _messageProcessingResultHandler.Handle(
                result,
                originalMessage,
                () => result.ChangedProperties.ApplyTo(originalMessage),
                new RoutingMessageSource(source),
                content);
        }

        /// <summary>
        /// Header names are matched with ordinal, case-sensitive string.Equals, and only the last
        /// matching header counts. For example, a valid id followed by a later header holding "abc"
        /// gives false.
        /// </summary>
        private static bool TryGetMessageQuarantineId(IEmailMessage message, out Guid quarantineId)
        {
            quarantineId = Guid.Empty;

            var lastHeaderValue = message.Headers
                .Where(header => header.Name.Equals("X-RENVILIA-QuarantineId"))
                .Select(header => header.Value)
                .LastOrDefault();
            // Null here means no header had that name.
            if (lastHeaderValue != null)
            {
                if (TryParseGuid(lastHeaderValue, out quarantineId))
                {
                    return true;
                }
            }

            return false;
        }
        private static bool TryParseGuid(string guidString, out Guid guid)
        {
            guid = Guid.Empty;

            // Null or empty input returns false without attempting a parse.
            if (string.IsNullOrEmpty(guidString))
            {
                return false;
            }

            try
            {
                // The Guid constructor accepts the standard textual formats. A FormatException or
                // OverflowException becomes false; any other exception propagates.
                guid = new Guid(guidString);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
