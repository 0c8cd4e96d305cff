/*
 * Runs antivirus scanning on each submitted message during routing. The handler stores the message
 * content through the factory, wraps the mail item with the stored body parts, sends it with the
 * stored content id to the processor, and then sets the server info header. The result handler
 * receives the result, a callback that applies the changed properties, and the stored content,
 * which is wrapped for subject rewriting when the subject must go into the MIME. For accepted
 * messages, attachments are then removed and added as the result lists. The stored content lives
 * only for one handler call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Transport.Interfaces;
using Enterprise.Common.Collections;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.PerformanceCounters;
using Enterprise.ObjectStore;
using InterceptorContext;
using InterceptorContext.MessageProperties;

namespace Transport.Antivirus
{
  /// <summary>
  /// Provides Exchange routing antivirus features.
  /// </summary>
  public sealed class RoutingAntivirusFilter : RoutingFilterBase
  {
    private readonly IComponentLogger _componentLogger;
    private readonly IMessageProcessingResultHandler _messageProcessingResultHandler;
    private readonly IStoredMessageContentFactory _messageContentFactory;
    private readonly IResourceProvider _resourceProvider;
    private readonly IAntivirusTransportProcessor _processor;
    private readonly string _vendorName;
    private readonly IObjectStore _objectStore;
    private readonly IServerInfoHeaderSetter _serverInfoHeaderSetter;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="smtpServer"></param>
    /// <param name="vendorName"></param>
    /// <param name="componentLogger"></param>
    /// <param name="processor"></param>
    /// <param name="messageHandler"></param>
    /// <param name="messageContentFactory"></param>
    /// <param name="delayCounter"></param>
    /// <param name="resourceProvider"></param>
    /// <param name="objectStore"></param>
    public RoutingAntivirusFilter(
      ISmtpServer smtpServer,
      string vendorName,
      IComponentLogger componentLogger, IAntivirusTransportProcessor processor, IMessageProcessingResultHandler messageHandler,
      IStoredMessageContentFactory messageContentFactory,
      IStopwatchCounter delayCounter,
      IResourceProvider resourceProvider, IObjectStore objectStore, IServerInfoHeaderSetter serverInfoHeaderSetter)
      : base(smtpServer, delayCounter)
    {
      //
      // IMPORTANT: do not create Interceptor instance here to avoid Interceptor.InitializeImplementation be called during initialization.
      //
      _componentLogger = componentLogger;
      _messageProcessingResultHandler = messageHandler;
      _messageContentFactory = messageContentFactory;
      _vendorName = vendorName;
      _resourceProvider = resourceProvider;
      _objectStore = objectStore;
      _serverInfoHeaderSetter = serverInfoHeaderSetter;
      _processor = processor;
    }

    #region RoutingFilterBase Members

    /// <summary>
    /// Returns logger (if any).
    /// </summary>
    protected override IComponentLogger GetLogger()
    {
      return _componentLogger;
    }

    /// <summary>
    /// Returns exception message for the given exception.
    /// </summary>
    /// <param name="messageSubject"></param>
    /// <param name="exception"></param>
    protected override string GetLoggerExceptionMessage(string messageSubject, Exception exception)
    {
      // The full exception text, stack trace included, and the subject are formatted into a
      // localized message.
      return _resourceProvider.GetString_Interceptor_Transport_Antivirus_Exception(exception.ToString(), messageSubject);
    }

    /// <summary>
    /// Routing submitted message event handler.
    /// </summary>
    protected override void SubmittedMessageHandlerCore(ISubmittedMessageEventSource source, IMailItem mailItem)
    {
      // Disposing here is the only release of the stored content, because the subject-rewriting
      // wrapper passed to the handler leaves it open.
      using (var storedMessage = _messageContentFactory.CreateAntivirusStoredMessageContent(mailItem))
      {
        IAntivirusTransportMessage originalMessage = CreateHandlerMessage(mailItem, storedMessage.BodyParts);
        MessageProcessingResult<AntivirusTransportMessageChangedPropertySet> result = Process(storedMessage.Id, new AntivirusTransportMessageProperties(originalMessage));

        // expert mode headers can be analyzed or deleted in smtp connector, so here we set it "after" scanning
        _serverInfoHeaderSetter.SetServerInfoHeader(originalMessage);

        // Computed once so the same flag drives both ApplyTo and the choice of stored content.
        // With the subject changed, a content update requested and no TNEF part it is true; a TNEF
        // part alone makes it false.
        var shouldSubjectBeSetViaMimeRewriting = ShouldSubjectBeSetViaMimeRewriting(result.ChangedProperties, mailItem.IsTnefPartPresent);

        // The changed properties reach the mail item only if the handler invokes this callback.
        _messageProcessingResultHandler.Handle(result, originalMessage, () =>
        {
          result.ChangedProperties.ApplyTo(originalMessage, shouldSubjectBeSetViaMimeRewriting);
        }, new RoutingMessageSource(source), GetStoredMessageContentWithSubjectSetting(shouldSubjectBeSetViaMimeRewriting, result.ChangedProperties.Subject, storedMessage));

        if (result.Result.Action == FilterAction.Accept)
        {
          string[] attachments = AttachmentsHelper.GetAttachmentsClearedOfOutlookIcoAttachments(result.ChangedProperties.AttachmentNamesToRemove, mailItem.Message.AttachmentCollection.Select(attach => attach.FileName).ToArray());
          // All stops at the first name whose removal returns false and is true for an empty list.
          // So for ["a", "b"], where removing "b" returns false, every attachment is then removed
          // below.
          var isAnyAttachmentRemoved = attachments.All(attachmentName => mailItem.Message.AttachmentCollection.RemoveAllByName(attachmentName));
          if (!isAnyAttachmentRemoved)
          {
            mailItem.Message.AttachmentCollection.RemoveAll();
          }

          // Adding after the removals keeps the new attachments out of both the name-based removal
          // and RemoveAll.
          result.ChangedProperties.AttachmentsToAdd.ForEach(info => mailItem.Message.AttachmentCollection.Add(info.Name, info.Contents));
        }
      }
    }

    private IStoredMessageContent GetStoredMessageContentWithSubjectSetting(bool shouldSubjectBeSetViaMimeRewriting, string newSubject, IAntivirusStoredMessageContent content)
    {
      if (shouldSubjectBeSetViaMimeRewriting)
      {
        // The wrapper rewrites the subject in the stored MIME object when Update is called on it.
        return new SubjectRewritingStoredMessageContent(_objectStore, content, newSubject);
      }

      return content;
    }

    private static bool ShouldSubjectBeSetViaMimeRewriting(AntivirusTransportMessageChangedPropertySet changedProperties, bool isTnefPartPresent)
    {
      return changedProperties.SubjectChanged && changedProperties.UpdateContent && isTnefPartPresent == false;
    }

    private MessageProcessingResult<AntivirusTransportMessageChangedPropertySet> Process(Guid contentId, IAntivirusTransportMessage message)
    {
      // Only the stored content id and a property wrapper around the message go to the processor.
      // Its modified properties and process result are repackaged for the result handler.
      AntivirusTransportProcessorResult result = _processor.Process(new AntivirusTransportProcessorRequest(contentId, new AntivirusTransportMessageProperties(message)));
      return new MessageProcessingResult<AntivirusTransportMessageChangedPropertySet>(result.ModifiedProperties, result.ProcessResult);
    }

    private IAntivirusTransportMessage CreateHandlerMessage(IMailItem mailItem, BodyPart[] objectStoredMailBodies)
    {
      return new AntivirusTransportMessage(mailItem, SmtpServer.Name, _vendorName, objectStoredMailBodies);
    }

    #endregion
  }
}
