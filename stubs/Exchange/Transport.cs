// Stands in for the host's (Exchange's) transport API: the server and the mail item.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;
using MimeKit;

namespace Microsoft.Exchange.Data.Transport
{
    public enum DeliveryMethod
    {
        Unknown,
        Smtp,
        Mailbox,
        File
    }

    public class SmtpServer
    {
        // host's part
        public SmtpServer(string name, IEnumerable<string> acceptedDomains)
        {
            Name = name;
            AcceptedDomains = acceptedDomains;
        }

        public string Name { get; }
        public IEnumerable<string> AcceptedDomains { get; }
    }

    public class MailItem
    {
        private static readonly FormatOptions CrLf = new FormatOptions { NewLineFormat = NewLineFormat.Dos };

        // host's part
        public MailItem(Stream mime, DeliveryMethod inboundDeliveryMethod)
        {
            var received = new MemoryStream();
            mime.CopyTo(received);
            Load(received.ToArray());
            InboundDeliveryMethod = inboundDeliveryMethod;
            if (inboundDeliveryMethod == DeliveryMethod.Smtp)
            {
                RawStorage = new ReadableDataStorage(received.ToArray());
            }

            Message = new EmailMessage(this);
        }

        public EmailMessage Message { get; }
        public DeliveryMethod InboundDeliveryMethod { get; }
        public long MimeStreamLength => GetMimeReadStream().Length;

        // The current content: every view resolves it here at each call.
        internal MimeMessage Mime { get; private set; }
        internal ReadableDataStorage RawStorage { get; }

        public Stream GetMimeReadStream()
        {
            var stream = new MemoryStream();
            Mime.WriteTo(CrLf, stream);
            stream.Position = 0;
            return stream;
        }

        public Stream GetMimeWriteStream()
        {
            return new ClosingStream(Load);
        }

        private void Load(byte[] bytes)
        {
            Mime = MimeMessage.Load(new MemoryStream(bytes));
        }
    }

    // Hands what was written to its owner once, when disposed.
    internal sealed class ClosingStream : MemoryStream
    {
        private Action<byte[]> _onClose;

        public ClosingStream(Action<byte[]> onClose)
        {
            _onClose = onClose;
        }

        protected override void Dispose(bool disposing)
        {
            Action<byte[]> onClose = _onClose;
            _onClose = null;
            onClose?.Invoke(ToArray());
            base.Dispose(disposing);
        }
    }
}
