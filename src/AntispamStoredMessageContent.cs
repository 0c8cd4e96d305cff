/*
 * Copies a mail item into an object store for antispam scanning. The base class stores the whole
 * MIME, then each body stream and each attachment is copied into its own store object. Both
 * constructors run the same two steps after the base one, and if either step fails, everything
 * made so far is disposed before the exception is rethrown. Attachments and PartIds expose only
 * store object ids plus attachment metadata, and both are rebuilt on each read. Dispose releases
 * the base store object and then both collections.
 */
using System;
using System.IO;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.Mailing;
using Enterprise.ObjectStore;
using InterceptorContext;
using Transport.Interfaces;

namespace Transport
{
    public sealed class AntispamStoredMessageContent : StoredMessageContent, IAntispamStoredMessageContent
    {
        /// <summary>
        /// One store object per body stream, in the order GetMailBodiesStreams yields them; null
        /// until the first initialization step assigns it.
        /// </summary>
        private IDisposableCollection<IStoreObject> _objectStoredMailBodies;
        /// <summary>
        /// One entry per attachment, holding the file name, the content type and the store object
        /// that holds the attachment bytes.
        /// </summary>
        private IDisposableCollection<AttachmentStream<IStoreObject>> _objectStoredAttachments;

        public AntispamStoredMessageContent(IMailItem mailItem, IObjectStore objectStore)
            : base(mailItem, objectStore)
        {
            // Bodies are copied before attachments. If copying throws, the copies already made are
            // disposed.
            try
            {
                InitializeObjectStoredMailBodies(mailItem, objectStore);
                InitializeObjectStoredAttachments(mailItem, objectStore);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Works like the other constructor, but the base stores the given byte array as the
        /// message MIME instead of reading the mail item's stream; bodies and attachments still
        /// come from the mail item.
        /// </summary>
        public AntispamStoredMessageContent(IMailItem mailItem, IObjectStore objectStore, byte[] content)
            : base(mailItem, objectStore, content)
        {
            try
            {
                InitializeObjectStoredMailBodies(mailItem, objectStore);
                InitializeObjectStoredAttachments(mailItem, objectStore);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public override void Dispose()
        {
            // The null checks on the next lines matter because Dispose also runs from the
            // constructors' catch blocks, where either collection may not have been assigned yet.
            base.Dispose();
            _objectStoredMailBodies?.Dispose();
            _objectStoredAttachments?.Dispose();
        }

        public AntispamMessageAttachment[] Attachments
        {
            get
            {
                // Each read builds a new array, and each attachment's content is referred to by
                // its store object Id, not by a stream.
                return _objectStoredAttachments
                    .Select(attachment => new AntispamMessageAttachment(attachment.FileName,
                        attachment.ContentType, attachment.Content.Id))
                    .ToArray();
            }
        }

        public Guid[] PartIds
        {
            get
            {
                return _objectStoredMailBodies
                    .Select(mailBody => mailBody.Id)
                    .ToArray();
            }
        }

        private void InitializeObjectStoredMailBodies(IMailItem mailItem, IObjectStore objectStore)
        {
            _objectStoredMailBodies =
                CopyMailBodiesStreamsToStoreObjects(mailItem, objectStore).ToDisposableCollection();
        }

        private void InitializeObjectStoredAttachments(IMailItem mailItem, IObjectStore objectStore)
        {
            _objectStoredAttachments =
                CopyAttachmentStreamsToStoreObjects(mailItem, objectStore).ToDisposableCollection();
        }

        private static System.Collections.Generic.IEnumerable<IStoreObject>
            CopyMailBodiesStreamsToStoreObjects(
            IMailItem mailItem,
            IObjectStore objectStore)
        {
            // The using wraps the yield, so each source stream is disposed only when enumeration
            // moves past its copy or stops early.
            foreach (Stream messageStream in mailItem.GetMailBodiesStreams())
            {
                using (messageStream)
                {
                    yield return SaveStreamToObjectStore(messageStream, objectStore);
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<AttachmentStream<IStoreObject>>
            CopyAttachmentStreamsToStoreObjects(
            IMailItem mailItem,
            IObjectStore objectStore)
        {
            foreach (AttachmentStream<Stream> attachmentStream in mailItem.GetAttachmentStreams())
            {
                using (attachmentStream)
                {
                    yield return CreateObjectStoredAttachment(attachmentStream, objectStore);
                }
            }
        }

        /// <summary>
        /// Keeps the source attachment's file name and content type and replaces its content stream
        /// with a store object holding a copy of it.
        /// </summary>
        private static AttachmentStream<IStoreObject> CreateObjectStoredAttachment(
            AttachmentStream<Stream> attachmentStream, IObjectStore objectStore)
        {
            return new AttachmentStream<IStoreObject>(attachmentStream.FileName, attachmentStream.ContentType,
                SaveStreamToObjectStore(attachmentStream.Content, objectStore));
        }

        private static IStoreObject SaveStreamToObjectStore(Stream stream, IObjectStore objectStore)
        {
            // Creates a store object and fills it through InitializeWith: the stream is copied
            // from its current position into the store object's stream, which
            // SetStreamToProcessingSuitableState then prepares for later readers.
            return objectStore.CreateObject()
                .InitializeWith(storeObject =>
                {
                    stream.CopyTo(storeObject.Stream);
                    storeObject.Stream.SetStreamToProcessingSuitableState();
                });
        }
    }
}
