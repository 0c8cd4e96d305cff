using System;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Enterprise.Common.Localizing;

namespace Transport.Antivirus
{
  /// <summary>
  /// Emergency processor for antivirus interceptor transport messages.
  /// </summary>
  public sealed class EmergencyAntivirusTransportProcessor : EmergencyTransportProcessor<IAntivirusTransportMessage>, IAntivirusTransportProcessor
  {
    ///<summary>
    /// Constructor.
    ///</summary>
    ///<param name="fallbackObjectAction">Action that should be applied to all objects.</param>
    ///<param name="resourceProvider">Resource provider.</param>
    public EmergencyAntivirusTransportProcessor(FilterAction fallbackObjectAction, Func<IResourceProvider> resourceProvider)
      : base(fallbackObjectAction, resourceProvider.Invoke().GetString_Antivirus_NewHeaderName_InterceptorStatus())
    {
    }

    #region IAntivirusTransportProcessor Members

    /// <summary>
    /// Processes a message.
    /// </summary>
    public AntivirusTransportProcessorResult Process(AntivirusTransportProcessorRequest processorRequest)
    {
      // The property set must implement IAntivirusTransportMessage or this cast throws.
      var context = new MessageContext<IAntivirusTransportMessage>(processorRequest.ContentId, (IAntivirusTransportMessage)processorRequest.PropertySet);
      // The changed property set is built from the request's own properties, so nothing is altered
      // by the emergency path.
      return new AntivirusTransportProcessorResult(Process(context), new AntivirusTransportMessageChangedPropertySet(processorRequest.PropertySet));
    }

    #endregion
  }
}
