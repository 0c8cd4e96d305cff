/*
 * Adapters between the host transport types and the project's own interfaces. The server, session
 * and event-source adapters forward calls, and the session adapter turns missing values into empty
 * strings. The agent adapters subscribe lambdas in their constructors and, for each host event,
 * wrap the source and the mail item in fresh adapters before calling the filter.
 */
using System;
using System.Collections.Generic;
using Enterprise.Common.Logging;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public sealed class SmtpServerAdapter : ISmtpServer
    {
        private readonly SmtpServer _smtpServer;

        public SmtpServerAdapter(SmtpServer smtpServer)
        {
            _smtpServer = smtpServer;
        }

        public string Name
        {
            get { return _smtpServer.Name; }
        }

        public IEnumerable<string> AcceptedDomains
        {
            get { return _smtpServer.AcceptedDomains; }
        }
    }

    public sealed class SmtpSessionAdapter : ISmtpSession
    {
        private readonly SmtpSession _smtpSession;

        public SmtpSessionAdapter(SmtpSession smtpSession)
        {
            _smtpSession = smtpSession;
        }

        public string HelloDomain
        {
            // A missing hello domain becomes an empty string, so callers never see null from this
            // property.
            get { return _smtpSession.HelloDomain ?? string.Empty; }
        }

        public string LastExternalIPAddress
        {
            // A missing address becomes an empty string; otherwise the property returns the
            // address's text form.
            get { return _smtpSession.LastExternalIPAddress == null ? string.Empty : _smtpSession.LastExternalIPAddress.ToString(); }
        }

        public bool AntispamBypass
        {
            get { return _smtpSession.AntispamBypass; }
        }
    }

    /// <summary>
    /// The submitted and categorized event sources; a queued message can only be deleted, so
    /// blocking deletes it.
    /// </summary>
    public sealed class QueuedMessageEventSourceAdapter : ISubmittedMessageEventSource
    {
        private readonly QueuedMessageEventSource _source;

        public QueuedMessageEventSourceAdapter(QueuedMessageEventSource source)
        {
            _source = source;
        }

        public void Defer(TimeSpan waitTime)
        {
            // Defer is passed straight through; only queued-message sources offer it.
            _source.Defer(waitTime);
        }

        public void Block()
        {
            _source.Delete();
        }

        public void Delete()
        {
            _source.Delete();
        }
    }

    public sealed class ReceiveMessageEventSourceAdapter : IReceiveMessageEventSource
    {
        private readonly ReceiveMessageEventSource _source;

        public ReceiveMessageEventSourceAdapter(ReceiveMessageEventSource source)
        {
            _source = source;
        }

        public void Block()
        {
            // Rejects with a permanent 550 and enhanced status 5.7.1, so the sending server is
            // told the message was refused.
            _source.RejectMessage(new SmtpResponse("550", "5.7.1", "Message rejected"));
        }

        public void Delete()
        {
            // Delete discards the message instead of returning a rejection to the sender.
            _source.DiscardMessage();
        }
    }

    /// <summary>
    /// Hands the host's routing events to a routing filter.
    /// </summary>
    public sealed class RoutingAgentAdapter : RoutingAgent
    {
        public RoutingAgentAdapter(IRoutingAgent agent, IComponentLogger logger)
        {
            // Fresh adapters are made for every event; submitted and categorized events reach
            // separate handlers on the same agent.
            OnSubmittedMessage += (source, e) => agent.SubmittedMessageHandler(new QueuedMessageEventSourceAdapter(source), new MailItemAdapter(e.MailItem, logger));
            OnCategorizedMessage += (source, e) => agent.CategorizedMessageHandler(new QueuedMessageEventSourceAdapter(source), new MailItemAdapter(e.MailItem, logger));
        }
    }

    /// <summary>
    /// Hands the host's end of data event to an SMTP receive filter.
    /// </summary>
    public sealed class SmtpReceiveAgentAdapter : SmtpReceiveAgent
    {
        public SmtpReceiveAgentAdapter(ISmtpReceiveAgent agent, IComponentLogger logger)
        {
            // The session is wrapped alongside the mail item, so the filter sees a null hello
            // domain or address as empty strings.
            OnEndOfData += (source, e) => agent.EndOfDataHandler(new ReceiveMessageEventSourceAdapter(source), new MailItemAdapter(e.MailItem, logger), new SmtpSessionAdapter(e.SmtpSession));
        }
    }
}
