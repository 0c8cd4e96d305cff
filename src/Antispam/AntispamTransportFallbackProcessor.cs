using InterceptorContext;
using InterceptorContext.FallbackServices;

namespace Transport.Antispam
{
    /// <summary>
    /// Asks the scanning service, and the emergency processor when the service can't be reached.
    /// </summary>
    public sealed class AntispamTransportFallbackProcessor : IAntispamTransportProcessor
    {
        private readonly FallbackServiceArguments<IAntispamTransportProcessor> _arguments;

        public AntispamTransportFallbackProcessor(FallbackServiceArguments<IAntispamTransportProcessor> arguments)
        {
            _arguments = arguments;
        }

        public AntispamTransportProcessorResult Process(AntispamTransportProcessorRequest processorRequest)
        {
            return _arguments.InvokeSafely(processor => processor.Process(processorRequest));
        }
    }
}
