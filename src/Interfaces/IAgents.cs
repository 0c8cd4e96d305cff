using System;
using System.Collections.Generic;
using InterceptorContext;

namespace Transport.Interfaces
{
    public interface ISmtpServer
    {
        string Name { get; }
        IEnumerable<string> AcceptedDomains { get; }
    }

    public interface ISmtpSession
    {
        string HelloDomain { get; }
        string LastExternalIPAddress { get; }
        bool AntispamBypass { get; }
    }

    public interface IRoutingAgent
    {
        void SubmittedMessageHandler(ISubmittedMessageEventSource source, IMailItem mailItem);
        void CategorizedMessageHandler(IMessageSource source, IMailItem mailItem);
    }

    public interface ISmtpReceiveAgent
    {
        void EndOfDataHandler(IReceiveMessageEventSource source, IMailItem mailItem, ISmtpSession smtpSession);
    }

    public interface ISubmittedMessageEventSource : IMessageSource
    {
        void Defer(TimeSpan waitTime);
    }

    public interface IReceiveMessageEventSource : IMessageSource
    {
    }
}
