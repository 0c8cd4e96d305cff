/*
 * Base for antispam transport messages. It hands the mail item and server name to TransportMessage
 * and fixes at construction whether the message came from quarantine. Attachments, stored body
 * ids, session details and the trusted-connector flag are left to subclasses.
 */
using System;
using System.Collections.Generic;
using Enterprise.Common.Mailing;
using InterceptorContext;
using Transport.Interfaces;

namespace Transport.Antispam
{
  public abstract class AntispamMessageBase : TransportMessage, IAntispamTransportMessage
  {
    protected AntispamMessageBase(IMailItem mailItem, string serverName, bool isMessageFromQuarantine) : base(mailItem, serverName)
    {
      IsMessageFromQuarantine = isMessageFromQuarantine;
    }

    public bool IsMessageFromQuarantine { get; private set; }

    #region IAntispamTransportMessage Members

    public abstract bool IsTrustedConnector { get; }

    public abstract AntispamMessageAttachment[] Attachments { get; }

    public abstract Guid[] ObjectStoredMailBodyIds { get; }

    public abstract string SessionHelloDomain { get; }

    public abstract string SessionClientAddress { get; }

    /// <summary>Gets or sets accepted email domains for a given transport server</summary>
    public string AcceptedDomains { get; set; }

    #endregion

    /// <summary>Joins the server's accepted domains into <see cref="AcceptedDomains"/>.</summary>
    protected void SetAcceptedDomains(IEnumerable<string> acceptedDomains)
    {
      // Domains are joined with semicolons, so ["a.test", "b.test"] becomes "a.test;b.test"; a
      // null sequence makes string.Join throw.
      AcceptedDomains = string.Join(";", acceptedDomains);
    }
  }
}
