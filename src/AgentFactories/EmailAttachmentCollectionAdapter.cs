/*
 * Wraps a transport attachment collection so callers can add text attachments, remove attachments
 * by name or all at once, and enumerate them as IEmailAttachment wrappers. Added contents are
 * encoded through one shared UTF-8 encoding, and removal by name works on a snapshot of the
 * matches.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.ExtensionAlgorithms;
using Microsoft.Exchange.Data.Transport.Email;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public sealed class EmailAttachmentCollectionAdapter : IEmailAttachmentCollection
    {
        /// <summary>
        /// UTF-8 that emits a byte order mark and replaces invalid characters instead of throwing.
        /// Every Add call shares it.
        /// </summary>
        private static readonly System.Text.Encoding AttachmentContentsEncoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: false);

        private readonly AttachmentCollection _attachmentCollection;

        public EmailAttachmentCollectionAdapter(AttachmentCollection attachmentCollection)
        {
            _attachmentCollection = attachmentCollection;
        }

        public void Add(string fileName, string contents)
        {
            var attachment = _attachmentCollection.Add(fileName);
            // Disposing the writer flushes it and closes the content stream, which commits the
            // written text to the attachment.
            using (var contentStream = attachment.GetContentWriteStream())
            using (var contentWriter = new StreamWriter(contentStream, AttachmentContentsEncoding))
            {
                contentWriter.Write(contents);
            }
        }
        public bool RemoveAllByName(string attachmentName)
        {
            // Matches are copied into an array first, so removing them does not modify the
            // collection while it is still being enumerated.
            var attachments = _attachmentCollection.
                Where(attachment => attachment.FileName.EqualsIgnoreCase(attachmentName)).
                ToArray();

            // Returns false only when no attachment matched. With two matches, both are removed
            // and the result is true.
            if (!attachments.Any())
            {
                return false;
            }

            attachments.ForEach(attachment => _attachmentCollection.Remove(attachment));

            return true;
        }
        public void RemoveAll()
        {
            _attachmentCollection.Clear();
        }
        public IEnumerator<IEmailAttachment> GetEnumerator()
        {
             // Wrappers are created lazily per enumeration, so each pass yields new
             // EmailAttachmentAdapter objects over the same attachments.
             return _attachmentCollection.Select(attachment => new EmailAttachmentAdapter(attachment)).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
