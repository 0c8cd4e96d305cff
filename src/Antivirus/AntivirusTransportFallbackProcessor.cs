using InterceptorContext;
using InterceptorContext.FallbackServices;

namespace Transport.Antivirus
{
    /// <summary>
    /// Asks the scanning service, and the emergency processor when the service can't be reached.
    /// </summary>
    public sealed class AntivirusTransportFallbackProcessor : IAntivirusTransportProcessor
    {
        private readonly FallbackServiceArguments<IAntivirusTransportProcessor> _arguments;

        public AntivirusTransportFallbackProcessor(FallbackServiceArguments<IAntivirusTransportProcessor> arguments)
        {
            _arguments = arguments;
        }

        public AntivirusTransportProcessorResult Process(AntivirusTransportProcessorRequest processorRequest)
        {
            return _arguments.InvokeSafely(processor => processor.Process(processorRequest));
        }
    }
}
