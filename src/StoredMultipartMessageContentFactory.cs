/*
 * Builds antispam content for a mail item. Unless told to skip, it first asks RawMimeFetcher to
 * extract an internal MIME using the serialized-headers header name. If that extraction does not
 * succeed, it logs a message and stores the mail item as is.
 */
using System;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.ObjectStore;
using InterceptorContext;
using Transport.Antispam.Smtp;
using Transport.Interfaces;

namespace Transport
{
    public sealed class StoredMultipartMessageContentFactory : IStoredMultipartMessageContentFactory
    {
        private readonly Func<IObjectStore> _getObjectStore;
        private readonly string _serializedHeadersName;
        private readonly bool _skipInternalMimeExtracting;
        private readonly IComponentLogger _logger;
 
        public StoredMultipartMessageContentFactory(IComponentLogger logger, Func<IObjectStore> getObjectStore,
            bool skipInternalMimeExtracting = false)
        {
            _logger = logger;
            _getObjectStore = getObjectStore;
            _serializedHeadersName = "X-RENVILIA-Antispam-Frontend-Serialized-Headers";
            _skipInternalMimeExtracting = skipInternalMimeExtracting;
        }

        public IAntispamStoredMessageContent Create(IMailItem mailItem)
        {
            // The delegate is not wrapped at construction here, so a null store is caught at this
            // point and reported as a contract violation.
            var objectStore = _getObjectStore.Invoke()
                .GetNotNull(() => new ContractViolationException("GetObjectStore() return null"));

            AntispamStoredMessageContent antispamContent;
            // With _skipInternalMimeExtracting set, extraction is never tried and the information
            // line below is still logged.
            if (!_skipInternalMimeExtracting &&
                RawMimeFetcher.TryExtractInternalMime(mailItem, objectStore, _logger, _serializedHeadersName,
                    out antispamContent))
            {
                return antispamContent;
            }

            _logger.WriteInformation("Raw mime cannot be extracted. Mime will be used as is.");
            return new AntispamStoredMessageContent(mailItem, objectStore);
        }
    }
}
