/*
 * Keeps a lookup from UInt32 keys to request targets, used to route requests by slot.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Transport.MsgServer {
    public class RpcDirectory {
        public RpcDirectory() {

        }

        Dictionary<UInt32, IMsgSrvRequestTarget> m_RpcServers = new Dictionary<uint, IMsgSrvRequestTarget>();
        public int RegisterServer( UInt32 server_key, IMsgSrvRequestTarget server ) {

            // Registering an existing key replaces its target instead of throwing; the result is
            // always 0.
            if ( m_RpcServers.ContainsKey( server_key ) ) {
                m_RpcServers.Remove( server_key );
            }
            m_RpcServers.Add( server_key, server );

            return 0;
        }

        public IMsgSrvRequestTarget GetServer(UInt32 aDestination) {
            IMsgSrvRequestTarget s = null;

            // An unknown key yields null rather than an exception.
            if ( m_RpcServers.ContainsKey( aDestination ) )
                s = m_RpcServers[ aDestination ];

            return s;
        }
    }
}
