// Stands in for the host's (Exchange's) email message API, over MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using MimeKit;
using MimePart = Microsoft.Exchange.Data.Mime.MimePart;

namespace Microsoft.Exchange.Data.Transport.Email
{
    // Every member reads the mail item's current MimeKit message, so it follows rewritten content.
    public class EmailMessage
    {
        private readonly MailItem _item;

        internal EmailMessage(MailItem item)
        {
            _item = item;
        }

        public DateTime Date => _item.Mime.Date.UtcDateTime;
        public string MessageId => Find(HeaderId.MessageId)?.Value.Trim();
        public MimeDocument MimeDocument => new MimeDocument(_item);
        public AttachmentCollection Attachments => new AttachmentCollection(_item);
        public Body Body => new Body(_item);

        public EmailRecipient From
        {
            get
            {
                MailboxAddress from = _item.Mime.From.Mailboxes.FirstOrDefault();
                return from == null ? null : new EmailRecipient(from.Address);
            }
        }

        public string Subject
        {
            get
            {
                MimeKit.Header subject = Find(HeaderId.Subject);
                return subject == null ? string.Empty : Mime.Header.Decode(subject);
            }
            set { _item.Mime.Subject = value; }
        }

        public MimePart TnefPart
        {
            get
            {
                return Parts(_item.Mime)
                    .Where(p => p.Key.ContentType.IsMimeType("application", "ms-tnef"))
                    .Select(p => new MimePart(null, p.Key, p.Value))
                    .FirstOrDefault();
            }
        }

        // Every entity of the message, depth first, with the multipart that holds it.
        internal static IEnumerable<KeyValuePair<MimeEntity, Multipart>> Parts(MimeMessage message)
        {
            var pending = new Stack<KeyValuePair<MimeEntity, Multipart>>();
            pending.Push(new KeyValuePair<MimeEntity, Multipart>(message.Body, null));
            while (pending.Count > 0)
            {
                KeyValuePair<MimeEntity, Multipart> current = pending.Pop();
                yield return current;
                var multipart = current.Key as Multipart;
                for (int i = multipart == null ? -1 : multipart.Count - 1; i >= 0; i--)
                {
                    pending.Push(new KeyValuePair<MimeEntity, Multipart>(multipart[i], multipart));
                }
            }
        }

        private MimeKit.Header Find(HeaderId id)
        {
            return _item.Mime.Headers.FirstOrDefault(header => header.Id == id);
        }
    }

    public class EmailRecipient
    {
        internal EmailRecipient(string smtpAddress)
        {
            SmtpAddress = smtpAddress;
        }

        public string SmtpAddress { get; }
    }

    public enum BodyFormat
    {
        None,
        Text,
        Rtf,
        Html
    }

    // The main body: the first text/html part that is not an attachment, else the first text/plain.
    public class Body
    {
        private readonly MailItem _item;

        internal Body(MailItem item)
        {
            _item = item;
        }

        public BodyFormat BodyFormat => Find("html") != null ? BodyFormat.Html : Find("plain") != null ? BodyFormat.Text : BodyFormat.None;

        public Stream GetContentReadStream()
        {
            return MimePart.Decode(Find("html") ?? Find("plain"));
        }

        private TextPart Find(string subtype)
        {
            return EmailMessage.Parts(_item.Mime).Select(p => p.Key as TextPart)
                .FirstOrDefault(part => part != null && !part.IsAttachment && part.ContentType.IsMimeType("text", subtype));
        }
    }

    public class Attachment
    {
        internal Attachment(MimeKit.MimePart part)
        {
            Part = part;
        }

        internal MimeKit.MimePart Part { get; }
        public string FileName => Part.FileName ?? string.Empty;
        public string ContentType => Part.ContentType.MimeType.ToLowerInvariant();

        public Stream GetContentReadStream()
        {
            return MimePart.Decode(Part);
        }

        public Stream GetContentWriteStream()
        {
            return new ClosingStream(bytes =>
            {
                Part.Content = new MimeContent(new MemoryStream(bytes));
                Part.ContentTransferEncoding = ContentEncoding.Base64;
            });
        }
    }

    // Attachments are the leaf parts marked as attachments or carrying a file name.
    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly MailItem _item;

        internal AttachmentCollection(MailItem item)
        {
            _item = item;
        }

        public Attachment Add(string fileName)
        {
            var part = new MimeKit.MimePart("application", "octet-stream")
            {
                Content = new MimeContent(new MemoryStream()),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = fileName
            };
            var mixed = _item.Mime.Body as Multipart;
            if (mixed == null || !mixed.ContentType.IsMimeType("multipart", "mixed"))
            {
                mixed = new Multipart("mixed") { _item.Mime.Body };
                _item.Mime.Body = mixed;
            }

            mixed.Add(part);
            return new Attachment(part);
        }

        public bool Remove(Attachment attachment)
        {
            if (_item.Mime.Body == attachment.Part)
            {
                _item.Mime.Body = new TextPart("plain") { Text = string.Empty };
                return true;
            }

            Multipart parent = EmailMessage.Parts(_item.Mime).FirstOrDefault(p => p.Key == attachment.Part).Value;
            return parent != null && parent.Remove(attachment.Part);
        }

        public void Clear()
        {
            foreach (Attachment attachment in this.ToList())
            {
                Remove(attachment);
            }
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return EmailMessage.Parts(_item.Mime)
                .Where(p => p.Key is MimeKit.MimePart part && (part.IsAttachment || part.FileName != null))
                .Select(p => new Attachment((MimeKit.MimePart)p.Key))
                .ToList()
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
