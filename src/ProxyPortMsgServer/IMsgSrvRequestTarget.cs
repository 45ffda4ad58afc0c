/*
 * Accepts an incoming message together with the target for its reply.
 */
namespace Proxy.Mono.Transport.MsgServer
{
    public interface IMsgSrvRequestTarget
    {
        int Request(Message m, IMsgSrvReplyTarget r);
    }
}
