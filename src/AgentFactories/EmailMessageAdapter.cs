/*
 * Presents a transport EmailMessage as IEmailMessage for the filters. Sender, message id and date
 * are captured once in the constructor, while Subject and Headers stay live views over the
 * underlying message. Attachments are exposed two ways: AttachmentCollection lazily wraps the
 * message's attachment collection, and Attachments builds an antivirus name-and-size array from
 * that wrapper on first use and then caches it.
 */
using System;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Microsoft.Exchange.Data.Transport.Email;
using Transport.Interfaces;
using AntivirusMessageAttachment = Common.Emailing.AntivirusMessageAttachment;

namespace Transport.AgentFactories
{
    public class EmailMessageAdapter : IEmailMessage
    {
        private readonly EmailMessage _emailMessage;
        private readonly IComponentLogger _logger;
        /// <summary>
        /// Filled on the first read of Attachments and never rebuilt, so attachments added or
        /// removed afterwards through AttachmentCollection do not show up in it.
        /// </summary>
        private AntivirusMessageAttachment[] _attachments;
        private IEmailAttachmentCollection _attachmentCollection;

        public EmailMessageAdapter(EmailMessage emailMessage, IComponentLogger logger)
        {
            _emailMessage = emailMessage;
            _logger = logger;

            // A missing sender or sender address becomes an empty string, so From is never null
            // after this constructor.
            From = _emailMessage.From != null && _emailMessage.From.SmtpAddress != null ? _emailMessage.From.SmtpAddress : string.Empty;
            MessageId = _emailMessage.MessageId ?? string.Empty;
            // Stored in UTC. The second constructor keeps its date as passed.
            Date = _emailMessage.Date.ToUniversalTime();
            // Holds the root MIME part's header list by reference, so header edits made through
            // Headers change the message itself.
            Headers = new HeaderListAdapter(_emailMessage.MimeDocument.RootPart.Headers);
        }

        /// <summary>
        /// For tests only!!!
        /// </summary>
        public EmailMessageAdapter(string from, string messageId, DateTime date, EmailMessage emailMessage, IComponentLogger logger)
        {
            _emailMessage = emailMessage;
            _logger = logger;

            // Taken as given, unlike in the main constructor, so a null sender stays null here.
            From = from;
            MessageId = messageId ?? string.Empty;
            Date = date;
            Headers = new HeaderListAdapter(_emailMessage.MimeDocument.RootPart.Headers);
        }

        public string From { get; private set; }
        public string MessageId { get; private set; }
        public IHeaderList Headers { get; private set; }

        public DateTime Date { get; private set; }
        public string Subject
        {
            get
            {
                return _emailMessage.Subject;
            }
            set
            {
                _emailMessage.Subject = value;
            }
        }

        public AntivirusMessageAttachment[] Attachments
        {
            get
            {
                if (_attachments == null)
                {
                    _attachments = CreateAttachmentInformation();
                }

                return _attachments;
            }
        }
        public IEmailAttachmentCollection AttachmentCollection
        {
            get
            {
                if (_attachmentCollection == null)
                {
                    _attachmentCollection = new EmailAttachmentCollectionAdapter(_emailMessage.Attachments);
                }

                return _attachmentCollection;
            }
        }

        private AntivirusMessageAttachment[] CreateAttachmentInformation()
        {
            // The fallback logs a warning and returns an empty array. Because that array is not
            // null, the getter caches it too, so a failed build is not retried.
            return ExceptionHandling.CriticalExceptionSafeHandle(
            () => AttachmentCollection.Select(attachment => new AntivirusMessageAttachment(attachment.FileName, attachment.Size)).ToArray(),
            exception =>
            {
                _logger.WriteException(EventSeverity.Warning, "Failed to create attachment information.", exception);
                return Enumerable.Empty<AntivirusMessageAttachment>().ToArray();
            });
        }
    }
}
