using System;
using Enterprise.Common.Mailing;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Transport.Interfaces;

namespace Transport.Antispam.Smtp
{
  /// <summary>
  /// Implementation of IAntispamTransportMessage specific for Smtp sessions.
  /// </summary>
  public sealed class AntispamMessage : AntispamMessageBase
  {
    private readonly ISmtpSession _smtpSession;
    private readonly Guid[] _objectStoredMailBodyIds;
    private readonly long _size;
    private readonly AntispamMessageAttachment[] _attachments;

    /// <summary>
    /// Attachments, body ids and size are taken as given; Size reports the MIME size passed in, not
    /// one computed here.
    /// </summary>
    public AntispamMessage(ISmtpSession smtpSession, IMailItem mailItem, ISmtpServer server, AntispamMessageAttachment[] attachments , Guid[] objectStoredMailBodyIds, long mimeSize)
      : base(mailItem, server.Name, false)
    {
      // Accepted domains come from the server at construction; later server changes are not picked
      // up.
      this.SetAcceptedDomains(server.AcceptedDomains);
      _smtpSession = smtpSession;
      _attachments = attachments;
      _objectStoredMailBodyIds = objectStoredMailBodyIds;
      _size = mimeSize;
    }

    /// <summary>
    /// Interceptor type. Used to detect interceptor that process given message.
    /// </summary>
    public override InterceptorType InterceptorType => InterceptorType.Antispam;

    public override AntispamMessageAttachment[] Attachments => _attachments;

    public override Guid[] ObjectStoredMailBodyIds => _objectStoredMailBodyIds;

    /// <summary>Gets the EHLO/HELO domain the connecting client used to introduce itself to the server.</summary>
    public override string SessionHelloDomain => _smtpSession.HelloDomain;

    /// <summary>Gets the IP address of the client before any layer 7 proxying took place.</summary>
    public override string SessionClientAddress => _smtpSession.LastExternalIPAddress;

    /// <summary>
    /// An antispam bypass on the session makes the connector count as trusted.
    /// </summary>
    public override bool IsTrustedConnector => _smtpSession.AntispamBypass;

    public override long Size => _size;
  }
}
