/*
 * Exposes the active connection and whether this side acts as server.
 */
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.MsgServer
{
    public interface IMsgSrvMessageServer
    {
        ConnectionInfo CurrentConnection { get; }
        bool IsServer { get; }
    }
}
