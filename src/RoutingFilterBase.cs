/*
 * Provides a base for routing agents. Both public event handlers run a subclass's core handler
 * under a delay stopwatch and turn any exception into a log entry instead of letting it reach the
 * caller. Subclasses supply the logger, the log message text and the submitted-message handler.
 * The categorized handler is optional and does nothing by default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.Common.PerformanceCounters;
using InterceptorContext;
using Microsoft.Exchange.Data.Globalization;
using Transport.Interfaces;

namespace Transport
{
    public abstract class RoutingFilterBase : IRoutingAgent
    {
        private readonly IStopwatchCounter _delayCounter;

        protected abstract IComponentLogger GetLogger();
        protected abstract string GetLoggerExceptionMessage(string messageSubject, Exception exception);
        protected abstract void SubmittedMessageHandlerCore(ISubmittedMessageEventSource source, IMailItem mailItem);

        protected RoutingFilterBase(ISmtpServer smtpServer, IStopwatchCounter delayCounter)
        {
            SmtpServer = smtpServer;
            _delayCounter = delayCounter;
        }

        protected ISmtpServer SmtpServer { get; private set; }

        public void SubmittedMessageHandler(ISubmittedMessageEventSource source, IMailItem mailItem)
        {
            MessageHandler(source, mailItem, SubmittedMessageHandlerCore);
        }

        public void CategorizedMessageHandler(IMessageSource source, IMailItem mailItem)
        {
            MessageHandler(source, mailItem, CategorizedMessageHandlerCore);
        }

        protected virtual void CategorizedMessageHandlerCore(IMessageSource source, IMailItem mailItem)
        {
        }

        private static EventSeverity GetLoggerExceptionSeverity(Exception exception)
        {
            if (exception is InvalidCharsetException)
            {
                return EventSeverity.Warning;
            }

            return EventSeverity.Error;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void MessageHandler<TSource>(TSource source, IMailItem mailItem,
            Action<TSource, IMailItem> coreHandler)
        {
            // Starts empty so that a failure while reading the subject is still logged, with an
            // empty subject.
            string messageSubject = string.Empty;
            try
            {
                messageSubject = mailItem.Message.Subject;
                // The timed span covers only the core handler and ends when the handle from Start
                // is disposed, even on an exception.
                using (_delayCounter.Start())
                {
                    coreHandler(source, mailItem);
                }
            }
            catch (Exception exception)
            {
                // Charset errors are logged as warnings and every other exception as an error.
                Logger.Write(GetLoggerExceptionSeverity(exception),
                    GetLoggerExceptionMessage(messageSubject, exception));
            }
        }

        private IComponentLogger Logger
        {
            get
            {
                // A null logger is passed to GetNotNull together with a factory for an
                // InvalidOperationException; because Logger is read inside the catch block, that
                // exception leaves MessageHandler.
                return GetLogger()
                    .GetNotNull(() => new InvalidOperationException("GetLogger() returned null"));
            }
        }
    }
}
