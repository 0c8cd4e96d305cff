using InterceptorContext;
using Transport.Interfaces;

namespace Transport
{
    public interface IStoredMessageContentFactory
    {
        IStoredMessageContent CreateStoredMessageContentForQuarantine(IMailItem mailItem);
        IAntivirusStoredMessageContent CreateAntivirusStoredMessageContent(IMailItem mailItem);
    }

    public interface IStoredMultipartMessageContentFactory
    {
        IAntispamStoredMessageContent Create(IMailItem mailItem);
    }
}
