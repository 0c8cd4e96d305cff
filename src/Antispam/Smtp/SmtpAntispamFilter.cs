/*
 * Runs antispam processing for each message at the end of the SMTP DATA stage. It stores the
 * message as multipart content and builds an AntispamMessage from the session, the mail item and
 * the stored parts. It then sends the message to the antispam processor, stamps the server info
 * header and hands the result to the result handler. The delay counter times the whole step, and
 * any exception is written to the component logger instead of propagating.
 */
using System;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.Common.Localizing;
using Enterprise.Common.PerformanceCounters;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Microsoft.Exchange.Data.Transport.Smtp;
using Transport.Interfaces;

namespace Transport.Antispam.Smtp
{
    public class SmtpAntispamFilter : ISmtpReceiveAgent
    {
        private readonly ISmtpServer _smtpServer;
        private readonly IAntispamTransportProcessor _antispamMessageProcessor;
        private readonly IComponentLogger _componentLogger;
        private readonly IMessageProcessingResultHandler _messageProcessingResultHandler;
        private readonly IStoredMultipartMessageContentFactory _contentProviderFactory;
        private readonly IStopwatchCounter _delayCounter;
        private readonly IServerInfoHeaderSetter _serverInfoHeaderSetter;
        private readonly IResourceProvider _resourceProvider;

        public SmtpAntispamFilter(
            ISmtpServer smtpServer, 
            IComponentLogger componentLogger,
            IAntispamTransportProcessor antispamMessageProcessor, 
            IMessageProcessingResultHandler messageProcessingResultHandler, 
            IStoredMultipartMessageContentFactory contentProviderFactory,
            IResourceProvider resourceProvider,
            IStopwatchCounter delayCounter,
            IServerInfoHeaderSetter serverInfoHeaderSetter)
        {
            _smtpServer = smtpServer;
            _componentLogger = componentLogger;
            _antispamMessageProcessor = antispamMessageProcessor;
            _messageProcessingResultHandler = messageProcessingResultHandler;
            _contentProviderFactory = contentProviderFactory;
            _resourceProvider = resourceProvider;
            _delayCounter = delayCounter;
            _serverInfoHeaderSetter = serverInfoHeaderSetter;
        }

        /// <summary>
        /// The delay counter spans content creation, processing and result handling. The stored
        /// content is disposed before the counter stops, because the inner using block closes
        /// first.
        /// </summary>
        public void EndOfDataHandler(IReceiveMessageEventSource source, IMailItem mailItem, ISmtpSession smtpSession)
        {
            try
            {
                using (_delayCounter.Start())                
                using (var storedMessageContent = _contentProviderFactory.Create(mailItem))
                {
                    // The session, mail item and server feed the message, while attachments, part
                    // ids and size come from the stored content.
                    var message = new AntispamMessage(
                        smtpSession,
                        mailItem,
                        _smtpServer,
                        storedMessageContent.Attachments,
                        storedMessageContent.PartIds,
                        storedMessageContent.Size);

                    var result = Process(storedMessageContent.Id, message);

                    // As in the routing filter, the header is set after processing and before
                    // handling.
                    _serverInfoHeaderSetter.SetServerInfoHeader(message);

                    // The receive event source goes to the handler as is. Changed properties are
                    // applied only if the handler calls back.
                    _messageProcessingResultHandler.Handle(
                        result,
                        message,
                        () => result.ChangedProperties.ApplyTo(message),
                        source,
                        storedMessageContent);
                }
            }
            catch (Exception exception)
            {
                // Every exception is logged as an error together with the subject and the
                // exception text, and it is not rethrown, so none leaves this event handler.
                var loggerMessage = GetLoggerExceptionMessage(mailItem.Message.Subject, exception.ToString());
                _componentLogger.Write(EventSeverity.Error, loggerMessage);
            }
        }
        /// <summary>
        /// Sends the content id and a property snapshot to the processor, then repackages its
        /// modified properties and process result.
        /// </summary>
        private MessageProcessingResult<AntispamTransportMessageChangedPropertySet> Process(Guid contentId, IAntispamTransportMessage message)
        {
            var processorResult = _antispamMessageProcessor.Process(
                    new AntispamTransportProcessorRequest(
                        contentId,
                        new AntispamTransportMessageProperties(message)));

            return new MessageProcessingResult<AntispamTransportMessageChangedPropertySet>(
                processorResult.ModifiedProperties,
                processorResult.ProcessResult);
        }
        /// <summary>
        /// The arguments follow the resource string's order: error text first, then subject.
        /// </summary>
        private string GetLoggerExceptionMessage(string messageSubject, string errorMessage)
        {
            return _resourceProvider.GetString_Interceptor_Transport_Antispam_Exception(errorMessage, messageSubject);
        }
    }
}
