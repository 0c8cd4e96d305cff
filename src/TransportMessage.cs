using System.Runtime.CompilerServices;
using System.Text;
using Common.Emailing;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Transport.Interfaces;

namespace Transport
{
    /// <summary>
    /// A mail item seen as an interceptor's transport message.
    /// </summary>
    public abstract class TransportMessage : ITransportMessage
    {
        protected TransportMessage(IMailItem mailItem, string serverName)
        {
            MailItem = mailItem;
            ServerName = serverName;
        }

        protected IMailItem MailItem { get; }

        public string ServerName { get; }

        public abstract InterceptorType InterceptorType { get; }

        public virtual long Size => MailItem.MimeStreamLength;

        public string Subject
        {
            get { return MailItem.Message.Subject; }
            set { MailItem.Message.Subject = value; }
        }

        public void AddHeaders(params MessageHeader[] headers)
        {
            foreach (var header in headers)
            {
                MailItem.Message.Headers.Add(header.Name, header.Value);
            }
        }

        /// <summary>
        /// SubjectViaMimeWriter needs code page 1252, which .NET only has through this provider.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
