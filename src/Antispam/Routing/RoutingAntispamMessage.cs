/*
 * Carries the routing-level view of one message into the antispam pipeline. The base class
 * receives the mail item, the server name and the quarantine flag. Session data, stored part ids,
 * attachments and size are kept as RoutingAntispamFilter passes them and returned by the
 * overrides. The interceptor type is fixed to Routing, and the connector is never reported as
 * trusted.
 */
using System;
using Enterprise.Common.Mailing;
using InterceptorContext.MessageProperties;
using Transport.Interfaces;

namespace Transport.Antispam.Routing
{
    public sealed class RoutingAntispamMessage : AntispamMessageBase
    {
        private readonly string _sessionHelloDomain;
        private readonly string _sessionClientAddress;
        private readonly Guid[] _objectStoredMailBodyIds;
        private readonly AntispamMessageAttachment[] _attachments;
        private readonly long _size;

        public RoutingAntispamMessage(
            IMailItem mailItem,
            string serverName,
            string sessionHelloDomain,
            string sessionClientAddress,
            Guid[] objectStoredMailBodyIds,
            AntispamMessageAttachment[] attachments,
            long size,
            bool isMessageFromQuarantine) : base(mailItem, serverName, isMessageFromQuarantine)
        {
            _sessionHelloDomain = sessionHelloDomain;
            _sessionClientAddress = sessionClientAddress;
            // The arrays are stored as the same references the caller passed, so any later change
            // made through either reference is seen by both.
            _objectStoredMailBodyIds = objectStoredMailBodyIds;
            _size = size;
            _attachments = attachments;

            // note: this value always empty
            // rationale:
            // outbound messages, which are processed at categorizer level, don't have "X-RENVILIA-Antispam-Inbound-Complete" header
            // therefore should not be skipped
            AcceptedDomains = string.Empty;
        }

        public override InterceptorType InterceptorType
        {
            get { return InterceptorType.Routing; }
        }
        public override Guid[] ObjectStoredMailBodyIds
        {
            get { return _objectStoredMailBodyIds; }
        }
        public override AntispamMessageAttachment[] Attachments
        {
            get { return _attachments; }
        }
        public override string SessionHelloDomain
        {
            get { return _sessionHelloDomain; }
        }
        public override string SessionClientAddress
        {
            get { return _sessionClientAddress; }
        }
        /// <summary>
        /// Fixed to false for every routing message, whatever connector it arrived through.
        /// </summary>
        public override bool IsTrustedConnector
        {
            get { return false; }
        }
        public override long Size
        {
            get { return _size; }
        }
    }
}
