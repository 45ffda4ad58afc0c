/*
 * Accepts reply messages and exposes an object associated with the replies.
 */
using System;

namespace Proxy.Mono.Transport.MsgServer
{
    public interface IMsgSrvReplyTarget
    {
        int Reply(Message r);
        Object ReplyTarget { get; }
    }
}
