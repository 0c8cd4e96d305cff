/*
 * Exposes one transport attachment through the IEmailAttachment interface: the file name is read
 * straight from the attachment, while the size is measured from the attachment's content.
 */
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public sealed class EmailAttachmentAdapter : IEmailAttachment
    {
        private readonly Attachment _attachment;

        public EmailAttachmentAdapter(Attachment attachment)
        {
            _attachment = attachment;
        }

        public string FileName
        {
            get
            {
                return _attachment.FileName;
            }
        }
        public long Size
        {
            get
            {
                // Each read of Size opens a fresh content stream and disposes it.
                // EmailMessageAdapter reads Size once per attachment and caches the results.
                using (Stream source = _attachment.GetContentReadStream())
                {
                    return source.Length;
                }
            }
        }
    }
}
