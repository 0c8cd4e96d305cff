/*
 * Hands out stored message contents, fetching an object store from the delegate on each call; the
 * delegate is wrapped by ToNotNullResultGuarded at construction. Quarantine content holds the
 * whole MIME only, while antivirus content also holds the typed body part.
 */
using System;
using Enterprise.Common;
using Enterprise.ObjectStore;
using InterceptorContext;
using Transport.Interfaces;

namespace Transport
{
    public sealed class StoredMessageContentFactory : IStoredMessageContentFactory
    {
        private readonly Func<IObjectStore> _getObjectStore;

        public StoredMessageContentFactory(Func<IObjectStore> getObjectStore)
        {
            _getObjectStore = getObjectStore.ToNotNullResultGuarded();
        }

        public IStoredMessageContent CreateStoredMessageContentForQuarantine(IMailItem mailItem)
        {
            return new StoredMessageContent(mailItem, _getObjectStore());
        }

        public IAntivirusStoredMessageContent CreateAntivirusStoredMessageContent(IMailItem mailItem)
        {
            return new AntivirusStoredMessageContent(mailItem, _getObjectStore());
        }
    }
}
