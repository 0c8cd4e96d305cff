using System;
using Enterprise.Common.Aop;
using Transport.Interfaces;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Common.Emailing;

namespace Transport.Antivirus
{
  /// <summary>
  /// Message class for antivirus interceptor.
  /// </summary>
  public sealed class AntivirusTransportMessage : TransportMessage, IAntivirusTransportMessage
  {
    private readonly string _vendorName;

    /// <summary>
    /// Creates an instance of AntivirusTransportMessage.
    /// </summary>
    /// <param name="mailItem"></param>
    /// <param name="serverName"></param>
    /// <param name="vendorName"></param>
    /// <param name="objectStoredMailBodies"></param>
    public AntivirusTransportMessage(IMailItem mailItem, string serverName, [NotEmpty] string vendorName, BodyPart[] objectStoredMailBodies)
      : base(mailItem, serverName)
    {
      _vendorName = vendorName;
      // Body parts are fixed at construction; attachment lists start empty so callers never see
      // null.
      ObjectStoredMailBodies = objectStoredMailBodies;
      AttachmentsToAdd = new AttachmentToAddInfo[0];
      AttachmentNamesToRemove = new string[0];
    }

    #region IAntivirusTransportMessage Members

    /// <summary>
    /// Antivirus stamp value.
    /// </summary>
    public uint AntivirusStamp
    {
      // A new stamp reader is built on each access, so the value always reflects the headers as
      // they are now.
      get { return new AntivirusStamp(MailItem.Message.Headers, _vendorName).StampValue; }
      set { new AntivirusStamp(MailItem.Message.Headers, _vendorName).StampValue = value; }
    }

    /// <summary>
    /// Collection of mail body parts to store in the Object Store and send to scanning.
    /// </summary>
    public BodyPart[] ObjectStoredMailBodies { get; }

    /// <summary>
    /// Attachments to add
    /// </summary>
    public AttachmentToAddInfo[] AttachmentsToAdd { get; set; }

    /// <summary>
    ///  Returns true if there is at least 1 infected attachment that should be removed during scanning.
    /// </summary>
    public bool HasInfectedAttachmentsThatShouldBeRemoved { get; set; }

    /// <summary>
    /// Attachment names to remove.
    /// </summary>
    public string[] AttachmentNamesToRemove { get; set; }

    /// <summary>
    /// Message attachments.
    /// </summary>
    public AntivirusMessageAttachment[] Attachments => MailItem.Message.Attachments;

    #endregion

    /// <summary>
    /// Interceptor type. Used to detect interceptor that process given message.
    /// </summary>
    public override InterceptorType InterceptorType => InterceptorType.Antivirus;
  }
}
