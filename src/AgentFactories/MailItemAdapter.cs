/*
 * Exposes a host mail item through IMailItem. It gives read streams for the full MIME, the raw
 * content, the typed body, the body text parts and the attachments, plus a write path that
 * replaces the MIME content. Body text parts are found by walking the MIME tree depth first and
 * filtering by content type and disposition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Enterprise.Common;
using Enterprise.Common.ExtensionAlgorithms;
using Enterprise.Common.Logging;
using Enterprise.Common.Mailing;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public sealed class MailItemAdapter : IMailItem
    {
        private readonly MailItem _mailItem;

        public MailItemAdapter(MailItem mailItem, IComponentLogger logger)
        {
            _mailItem = mailItem;
            // The message adapter is built once here and reused for every read of Message.
            Message = new EmailMessageAdapter(mailItem.Message, logger);
        }

        public IEmailMessage Message { get; private set; }

        public long MimeStreamLength
        {
            get { return _mailItem.MimeStreamLength; }
        }

        public DeliveryMethod InboundMessageOrigin
        {
            get { return _mailItem.InboundDeliveryMethod; }
        }

        public bool IsTnefPartPresent
        {
            get { return _mailItem.Message.TnefPart != null; }
        }

        public Stream GetMimeReadStream()
        {
            return _mailItem.GetMimeReadStream();
        }

        /// <summary>
        /// The host keeps the message as received in storage that its API does not expose.
        /// </summary>
        [NullIsOk]
        public Stream GetRawContentReadStream()
        {
            var getRawMimeReadStream = typeof(MimeDocument).GetMethod("GetRawMimeReadStream", BindingFlags.Instance | BindingFlags.NonPublic);
            // Invoked with no arguments on the message's MIME document; the result is cast, so a
            // null result comes back as null.
            return (Stream)getRawMimeReadStream.Invoke(_mailItem.Message.MimeDocument, null);
        }

        public TypedBodyPart GetTypedMailBodyPart()
        {
            var body = _mailItem.Message.Body;
            return new TypedBodyPart(body.GetContentReadStream(), body.BodyFormat);
        }

        /// <summary>
        /// The text/plain and text/html parts that are not attachments.
        /// </summary>
        public IEnumerable<Stream> GetMailBodiesStreams()
        {
            // The root part is walked too, so a single-part text/plain message yields its root. In
            // a multipart message with a text/plain part and a text/html part marked as an
            // attachment, only the text/plain stream is returned.
            return GetParts(_mailItem.Message.MimeDocument.RootPart)
                .Where(part => (part.ContentType.EqualsIgnoreCase("text/plain") || part.ContentType.EqualsIgnoreCase("text/html")) && !IsAttachment(part))
                .Select(part => part.GetContentReadStream());
        }

        public IEnumerable<AttachmentStream<Stream>> GetAttachmentStreams()
        {
            return _mailItem.Message.Attachments
                .Select(attachment => new AttachmentStream<Stream>(attachment.FileName, attachment.ContentType, attachment.GetContentReadStream()));
        }

        public void UpdateContent(Stream content)
        {
            using (var mimeWriteStream = _mailItem.GetMimeWriteStream())
            {
                // Copies from the content's current position to its end; the write stream is
                // disposed even when copying throws.
                content.CopyTo(mimeWriteStream);
            }
        }

        private static IEnumerable<MimePart> GetParts(MimePart part)
        {
            // Pre-order: a part comes before its children, and the children come in sibling order.
            yield return part;
            for (var child = part.FirstChild; child != null; child = child.NextSibling)
            {
                foreach (var descendant in GetParts(child))
                {
                    yield return descendant;
                }
            }
        }

        private static bool IsAttachment(MimePart part)
        {
            var disposition = part.Headers.FindFirst("Content-Disposition");
            // Leading spaces and case are ignored and only the prefix counts: " Attachment;
            // filename=a.txt" matches, while "inline" or a missing header does not.
            return disposition != null && disposition.Value.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase);
        }
    }
}
