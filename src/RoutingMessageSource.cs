/*
 * Wraps a message source so that both Block and Delete delete the message through the wrapped
 * source.
 */
using InterceptorContext;

namespace Transport
{
    public class RoutingMessageSource : IMessageSource
    {
        private readonly IMessageSource _source;

        public RoutingMessageSource(IMessageSource source)
        {
            _source = source;
        }

        public void Block()
        {
            _source.Delete();
        }

        public void Delete()
        {
            _source.Delete();
        }
    }
}
