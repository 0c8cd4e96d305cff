/*
 * Applies a processor's verdict to the live message and names the server in a header. Handle may
 * rewrite stored content, then runs the caller's applyChanges, then acts on the message source.
 * ServerInfoHeaderSetter adds one header through the message's AddHeaders.
 */
using System;
using Common.Emailing;
using Enterprise.Common;
using InterceptorContext.MessageProperties;

namespace InterceptorContext
{
    public interface IMessageProcessingResultHandler
    {
        void Handle<T>(MessageProcessingResult<T> result, ITransportMessage message, Action applyChanges, IMessageSource source, IStoredMessageContent content)
            where T : TransportMessageChangedPropertySet;
    }

    /// <summary>
    /// Applies a verdict: the changes are written for every action, so a status header stays on a
    /// blocked or dropped message too.
    /// </summary>
    public sealed class MessageProcessingResultHandler : IMessageProcessingResultHandler
    {
        public void Handle<T>(MessageProcessingResult<T> result, ITransportMessage message, Action applyChanges, IMessageSource source, IStoredMessageContent content)
            where T : TransportMessageChangedPropertySet
        {
            var action = result.Result.Action;
            // Stored content is rewritten only for Accept; a blocked or dropped message keeps its
            // content even when UpdateContent is set.
            if (action == FilterAction.Accept && result.ChangedProperties.UpdateContent)
            {
                content.Update();
            }

            applyChanges();

            // An unknown action throws only after the content and the changes were already
            // applied.
            switch (action)
            {
                case FilterAction.Accept:
                    break;
                case FilterAction.Block:
                    source.Block();
                    break;
                case FilterAction.Drop:
                    source.Delete();
                    break;
                default:
                    throw new InvalidEnumValueException(action);
            }
        }
    }

    public interface IServerInfoHeaderSetter
    {
        void SetServerInfoHeader(ITransportMessage message);
    }

    public sealed class ServerInfoHeaderSetter : IServerInfoHeaderSetter
    {
        public void SetServerInfoHeader(ITransportMessage message)
        {
            // The name uses the enum text, so an Antivirus interceptor gives a name ending in
            // -Antivirus-Server; the value is the server's name.
            message.AddHeaders(new MessageHeader { Name = "X-RENVILIA-" + message.InterceptorType + "-Server", Value = message.ServerName });
        }
    }
}
