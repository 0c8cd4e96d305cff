using System;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Enterprise.Common.Localizing;

namespace Transport.Antispam
{
  /// <summary>
  /// Emergency processor for antispam interceptor transport messages.
  /// </summary>
  public sealed class EmergencyAntispamTransportProcessor : EmergencyTransportProcessor<IAntispamTransportMessage>, IAntispamTransportProcessor
  {
    ///<summary>
    /// Constructor.
    ///</summary>
    ///<param name="fallbackObjectAction">Action that should be applied to all objects.</param>
    ///<param name="resourceProvider">Resource provider.</param>
    public EmergencyAntispamTransportProcessor(FilterAction fallbackObjectAction, Func<IResourceProvider> resourceProvider)
      : base(fallbackObjectAction, resourceProvider.Invoke().GetString_Antispam_NewHeaderName_InterceptorStatus())
    {
    }

    #region IAntispamTransportProcessor Members

    /// <summary>
    /// Processes a message.
    /// </summary>
    public AntispamTransportProcessorResult Process(AntispamTransportProcessorRequest processorRequest)
    {
      // The property set must implement IAntispamTransportMessage or this cast throws.
      var context = new MessageContext<IAntispamTransportMessage>(processorRequest.ContentId, (IAntispamTransportMessage)processorRequest.PropertySet);
      // The changed property set mirrors the request, so the emergency path changes no properties
      // itself.
      return new AntispamTransportProcessorResult(Process(context), new AntispamTransportMessageChangedPropertySet(processorRequest.PropertySet));
    }

    #endregion
  }
}
