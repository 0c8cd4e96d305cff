// Stands in for the host's (Exchange's) transport API: SMTP receive agents.
using System;
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        // host's part
        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            OnEndOfData?.Invoke(source, e);
        }
    }

    public class ReceiveMessageEventSource
    {
        // host's part
        public SmtpResponse? RejectedWith { get; private set; }

        // host's part
        public bool Discarded { get; private set; }

        public void RejectMessage(SmtpResponse response)
        {
            RejectedWith = response;
        }

        public void DiscardMessage()
        {
            Discarded = true;
        }
    }

    public struct SmtpResponse
    {
        private readonly string _text;

        public SmtpResponse(string statusCode, string enhancedStatusCode, string statusText)
        {
            _text = statusCode + " " + enhancedStatusCode + " " + statusText;
        }

        public override string ToString() => _text;
    }

    public class EndOfDataEventArgs : EventArgs
    {
        // host's part
        public EndOfDataEventArgs(SmtpSession session, MailItem mailItem)
        {
            SmtpSession = session;
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
        public SmtpSession SmtpSession { get; }
    }

    public class SmtpSession
    {
        // host's part
        public SmtpSession(string helloDomain, IPAddress lastExternalIPAddress, bool antispamBypass)
        {
            HelloDomain = helloDomain;
            LastExternalIPAddress = lastExternalIPAddress;
            AntispamBypass = antispamBypass;
        }

        public string HelloDomain { get; }
        public IPAddress LastExternalIPAddress { get; }
        public bool AntispamBypass { get; }
    }
}
