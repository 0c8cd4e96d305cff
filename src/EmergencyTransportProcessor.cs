/*
 * Tags each message handled in emergency mode with an interceptor status header, then passes it to
 * the base emergency processor, which is built with the fallback action.
 */
using Common.Emailing;
using Enterprise.Common.Utilities;
using InterceptorContext;

namespace Transport
{
    public abstract class EmergencyTransportProcessor<TMessage> : EmergencyMessageProcessor<TMessage>
        where TMessage : ITransportMessage
    {
        private readonly string _interceptorStatusHeaderName;

        protected EmergencyTransportProcessor(FilterAction fallbackObjectAction,
            string interceptorStatusHeaderName)
            : base(fallbackObjectAction)
        {
            _interceptorStatusHeaderName = interceptorStatusHeaderName;
        }

        public override ProcessResult Process(MessageContext<TMessage> context)
        {
            // The header name comes from the constructor and its value is the description of
            // BlockedEmergency; the header is added before base.Process runs.
            context.Message.AddHeaders(
                new MessageHeader
                {
                    Name = _interceptorStatusHeaderName,
                    Value = EnumDescription.TryGet(InterceptorStatus.BlockedEmergency)
                });

            return base.Process(context);
        }
    }
}
