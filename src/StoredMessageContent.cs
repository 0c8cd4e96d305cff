/*
 * Copies a mail item's MIME into one store object, records its size, and can write that stored
 * copy back to the mail item. Dispose, Update and reads of the store object all go through one
 * ConcurrenceGuard.
 */
using System;
using System.IO;
using Enterprise.Common;
using Enterprise.Common.Threading;
using Enterprise.ObjectStore;
using InterceptorContext;
using Transport.Interfaces;

namespace Transport
{
    public class StoredMessageContent : IStoredMessageContent
    {
        private readonly ConcurrenceGuard _concurrenceGuard = new ConcurrenceGuard();
        private readonly IMailItem _mailItem;
        private readonly IStoreObject _storeObject;

        public StoredMessageContent(IMailItem mailItem, IObjectStore objectStore)
        {
            _mailItem = mailItem;
            // Size is taken from the mail item's MimeStreamLength, not from the number of bytes
            // copied.
            _storeObject = objectStore.CreateObject()
                .InitializeWith(storeObject =>
                {
                    using (Stream messageStream = _mailItem.GetMimeReadStream())
                    {
                        messageStream.CopyTo(storeObject.Stream);
                    }
                    storeObject.Stream.SetStreamToProcessingSuitableState();
                    Size = mailItem.MimeStreamLength;
                });
        }

        protected StoredMessageContent(IMailItem mailItem, IObjectStore objectStore, byte[] content)
        {
            _mailItem = mailItem;
            // Used by derived content built from supplied MIME bytes; Size is the array length, so
            // a 2048-byte array gives 2048.
            _storeObject = objectStore.CreateObject()
                .InitializeWith(storeObject =>
                {
                    using (var messageStream = new MemoryStream(content))
                    {
                        messageStream.CopyTo(storeObject.Stream);
                    }
                    storeObject.Stream.SetStreamToProcessingSuitableState();
                    Size = content.Length;
                });
        }


        public virtual void Dispose()
        {
            using (_concurrenceGuard.Guard())
            {
                _storeObject.Dispose();
            }
        }

        /// <summary>
        /// Replaces the mail item's content with the stored stream, so changes made to the store
        /// object reach the message.
        /// </summary>
        public void Update()
        {
            using (_concurrenceGuard.Guard())
            {
                _mailItem.UpdateContent(Content.Stream);
            }
        }

        /// <summary>
        /// The message's identity is the store object's Id.
        /// </summary>
        public Guid Id
        {
            get { return Content.Id; }
        }

        public long Size { get; private set; }

        private IStoreObject Content
        {
            get
            {
                using (_concurrenceGuard.Guard())
                {
                    return _storeObject;
                }
            }
        }
    }
}
