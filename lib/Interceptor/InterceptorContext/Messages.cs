/*
 * Defines the verdict types and the message interfaces that the filters and processors share. A
 * processor's action travels in a ProcessResult, which MessageProcessingResult pairs with the
 * changes for MessageProcessingResultHandler. EmergencyMessageProcessor produces a fixed verdict.
 * The interfaces describe the transport message, the event source that can block or delete it, and
 * stored content.
 */
using System;
using Common.Emailing;
using Enterprise.Common.Mailing;
using InterceptorContext.MessageProperties;

namespace InterceptorContext
{
    /// <summary>
    /// Accept is the first member, so it is the default value of a FilterAction field or variable.
    /// </summary>
    public enum FilterAction
    {
        Accept,
        Block,
        Drop
    }

    public sealed class ProcessResult
    {
        public ProcessResult(FilterAction action)
        {
            Action = action;
        }

        public FilterAction Action { get; }
    }

    public sealed class MessageContext<T>
    {
        public MessageContext(Guid contentId, T message)
        {
            ContentId = contentId;
            Message = message;
        }

        public Guid ContentId { get; }
        public T Message { get; }
    }

    public sealed class MessageProcessingResult<T>
    {
        public MessageProcessingResult(T changedProperties, ProcessResult result)
        {
            ChangedProperties = changedProperties;
            Result = result;
        }

        public T ChangedProperties { get; }
        public ProcessResult Result { get; }
    }

    /// <summary>
    /// Decides for every message when the scanning service cannot.
    /// </summary>
    public class EmergencyMessageProcessor<T>
    {
        private readonly FilterAction _fallbackObjectAction;

        public EmergencyMessageProcessor(FilterAction fallbackObjectAction)
        {
            _fallbackObjectAction = fallbackObjectAction;
        }

        /// <summary>
        /// The context is ignored: every message gets the action chosen at construction, unless a
        /// subclass overrides this.
        /// </summary>
        public virtual ProcessResult Process(MessageContext<T> context)
        {
            return new ProcessResult(_fallbackObjectAction);
        }
    }

    public interface ITransportMessage
    {
        InterceptorType InterceptorType { get; }
        string ServerName { get; }
        long Size { get; }
        string Subject { get; set; }
        void AddHeaders(params MessageHeader[] headers);
    }

    public interface IAntispamTransportMessage : ITransportMessage
    {
        bool IsMessageFromQuarantine { get; }
        bool IsTrustedConnector { get; }
        AntispamMessageAttachment[] Attachments { get; }
        Guid[] ObjectStoredMailBodyIds { get; }
        string SessionHelloDomain { get; }
        string SessionClientAddress { get; }
        string AcceptedDomains { get; set; }
    }

    public interface IAntivirusTransportMessage : ITransportMessage
    {
        /// <summary>
        /// Settable, so a change set's ApplyTo can write the stamp back.
        /// </summary>
        uint AntivirusStamp { get; set; }
        BodyPart[] ObjectStoredMailBodies { get; }
        AttachmentToAddInfo[] AttachmentsToAdd { get; set; }
        bool HasInfectedAttachmentsThatShouldBeRemoved { get; set; }
        string[] AttachmentNamesToRemove { get; set; }
        AntivirusMessageAttachment[] Attachments { get; }
    }

    /// <summary>
    /// Each host adapter maps these its own way: the queued-message adapter deletes on Block, while
    /// the receive adapter rejects with an SMTP error.
    /// </summary>
    public interface IMessageSource
    {
        void Block();
        void Delete();
    }

    public interface IStoredMessageContent : IDisposable
    {
        Guid Id { get; }
        long Size { get; }
        void Update();
    }

    public interface IAntivirusStoredMessageContent : IStoredMessageContent
    {
        /// <summary>
        /// Antivirus content exposes typed body parts, matching the BodyPart array on the antivirus
        /// message; antispam content exposes part ids, matching ObjectStoredMailBodyIds.
        /// </summary>
        BodyPart[] BodyParts { get; }
    }

    public interface IAntispamStoredMessageContent : IStoredMessageContent
    {
        AntispamMessageAttachment[] Attachments { get; }
        Guid[] PartIds { get; }
    }
}
