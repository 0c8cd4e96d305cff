// Stands in for the host's (Exchange's) transport API: routing agents.
using System;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;
        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        // host's part
        public void RaiseSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            OnSubmittedMessage?.Invoke(source, e);
        }

        // host's part
        public void RaiseCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            OnCategorizedMessage?.Invoke(source, e);
        }
    }

    public abstract class QueuedMessageEventSource
    {
        // host's part
        public TimeSpan? DeferredFor { get; private set; }

        // host's part
        public bool Deleted { get; private set; }

        public void Defer(TimeSpan waitTime)
        {
            DeferredFor = waitTime;
        }

        public void Delete()
        {
            Deleted = true;
        }
    }

    public class SubmittedMessageEventSource : QueuedMessageEventSource
    {
    }

    public class CategorizedMessageEventSource : QueuedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        // host's part
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }
}
