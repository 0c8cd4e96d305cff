/*
 * Stores a mail item for antivirus scanning. The base class keeps the whole MIME, and this class
 * adds one store object holding the typed body part, tagged with its body format. BodyParts
 * reports that part as an id and type pair, rebuilt on each read. Dispose releases the body part
 * before the base store object.
 */
using System.IO;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.ObjectStore;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Transport.AgentFactories;
using Transport.Interfaces;
using BodyFormat = Microsoft.Exchange.Data.Transport.Email.BodyFormat;

namespace Transport
{
    public class AntivirusStoredMessageContent : StoredMessageContent, IAntivirusStoredMessageContent
    {
        private IDisposableCollection<BodyPartStream> _objectStoredMailBodies;

        public AntivirusStoredMessageContent(IMailItem mailItem, IObjectStore objectStore)
            : base(mailItem, objectStore)
        {
            try
            {
                InitializeObjectStoredMailBodies(mailItem, objectStore);
            }
            catch
            {
                base.Dispose();
                throw;
            }
        }

        public BodyPart[] BodyParts
        {
            get
            {
                return _objectStoredMailBodies
                    .Select(
                        mailBody =>
                            new BodyPart(mailBody.Content.Id, mailBody.BodyPartType)
                    ).ToArray();
            }
        }

        public override void Dispose()
        {
            _objectStoredMailBodies.Dispose();
            base.Dispose();
        }

        private void InitializeObjectStoredMailBodies(IMailItem mailItem, IObjectStore objectStore)
        {
            _objectStoredMailBodies =
                CopyMailBodiesStreamsToStoreObjects(mailItem, objectStore).ToDisposableCollection();
        }

        private static System.Collections.Generic.IEnumerable<BodyPartStream>
            CopyMailBodiesStreamsToStoreObjects(
            IMailItem mailItem,
            IObjectStore objectStore)
        {
            // Yields exactly one element, and the typed body part is disposed once enumeration
            // moves past it or stops.
            using (TypedBodyPart bodyPart = mailItem.GetTypedMailBodyPart())
            {
                yield return new BodyPartStream(
                    SaveStreamToObjectStore(bodyPart.BodyStream, objectStore),
                    ConvertToBodyPartType(bodyPart.BodyFormat));
            }
        }

        /// <summary>
        /// Maps the Exchange body format to the interceptor's part type; for example
        /// BodyFormat.Html becomes BodyPartType.HTML, and any format without a case here becomes
        /// Unknown.
        /// </summary>
        private static BodyPartType ConvertToBodyPartType(BodyFormat bodyFormat)
        {
            switch (bodyFormat)
            {
                case BodyFormat.Html:
                    return BodyPartType.HTML;
                case BodyFormat.Rtf:
                    return BodyPartType.RTF;
                case BodyFormat.Text:
                    return BodyPartType.TXT;
                default:
                    return BodyPartType.Unknown;
            }
        }

        /// <summary>
        /// Performs the same copy as the antispam content: it copies from the stream's current
        /// position into a new store object, then prepares that object's stream for processing.
        /// </summary>
        private static IStoreObject SaveStreamToObjectStore(Stream stream, IObjectStore objectStore)
        {
            return objectStore.CreateObject()
                .InitializeWith(storeObject =>
                {
                    stream.CopyTo(storeObject.Stream);
                    storeObject.Stream.SetStreamToProcessingSuitableState();
                });
        }
    }
}
