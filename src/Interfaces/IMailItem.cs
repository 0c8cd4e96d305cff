using System;
using System.Collections.Generic;
using System.IO;
using Enterprise.Common.Mailing;
using Microsoft.Exchange.Data.Transport;
using Transport.AgentFactories;
using AntivirusMessageAttachment = Common.Emailing.AntivirusMessageAttachment;

namespace Transport.Interfaces
{
    /// <summary>
    /// The message that the host hands to an agent.
    /// </summary>
    public interface IMailItem
    {
        IEmailMessage Message { get; }
        long MimeStreamLength { get; }
        DeliveryMethod InboundMessageOrigin { get; }
        bool IsTnefPartPresent { get; }
        Stream GetMimeReadStream();
        /// <summary>The message as the host first received it; null when it has none.</summary>
        Stream GetRawContentReadStream();
        TypedBodyPart GetTypedMailBodyPart();
        IEnumerable<Stream> GetMailBodiesStreams();
        IEnumerable<AttachmentStream<Stream>> GetAttachmentStreams();
        void UpdateContent(Stream content);
    }

    public interface IEmailMessage
    {
        string From { get; }
        string MessageId { get; }
        IHeaderList Headers { get; }
        DateTime Date { get; }
        string Subject { get; set; }
        AntivirusMessageAttachment[] Attachments { get; }
        IEmailAttachmentCollection AttachmentCollection { get; }
    }

    public interface IHeaderList : IEnumerable<IHeader>
    {
        IHeader[] FindAll(string name);
        IHeader FindFirst(string name);
        void Add(string name, string value);
        void RemoveAll(string name);
    }

    public interface IHeader
    {
        string Name { get; }
        string Value { get; set; }
    }

    public interface IEmailAttachment
    {
        string FileName { get; }
        long Size { get; }
    }

    public interface IEmailAttachmentCollection : IEnumerable<IEmailAttachment>
    {
        void Add(string fileName, string contents);
        bool RemoveAllByName(string attachmentName);
        void RemoveAll();
    }
}
