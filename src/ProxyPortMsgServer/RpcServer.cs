using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using System;

using Debug=Proxy.Mono.Transport.PrxNetClient.Debug;


namespace Proxy.Mono.Transport.MsgServer {
    // The RPC Server is invoked (Request) by a Message Server 
    //
    // The context sets up the server, registers it with the Message Server and recieves
    // calls of type Request (which is from IMsgSrvRequestTarget).
    public class RpcServer : IMsgSrvRequestTarget
    {
        RpcDirectory m_RpcDirectory;

        Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;

        public RpcServer( RpcDirectory aDirectory ) {
            m_RpcDirectory = aDirectory;
        }

        /// <summary>
        /// Only opcode 0 is dispatched to the server for the target slot. Any other case is
        /// answered with E_NOTIMPL, so the caller's wait still ends. Always returns 0; the slot
        /// server's return value is ignored.
        /// </summary>
        public int Request( Message m, IMsgSrvReplyTarget r ) {
            if ( m.OpCode == 0 )  // user message?
            {
                IMsgSrvRequestTarget sri = m_RpcDirectory.GetServer( m.TargetSlot );
                if ( sri != null ) {
                    Log.WriteInfo(Proxy.Mono.Utility.PrxLog.Messages.RpcServer, "Request processing invoke" );

                    sri.Request( m, r );
                } else {
                    Log.WriteError(Proxy.Mono.Utility.PrxLog.Messages.RpcServer, "Request no server for slot {0}", m.TargetSlot );

                    RpcReply re = new RpcReply( HRESULT.E_NOTIMPL );
                    // Reusing the request ID routes the reply to the waiting client.
                    Message me = new Message( m.ID, MessageEnum.RESULT, re.GetBytes() );
                    r.Reply( me );
                }
            } else {
                Log.WriteError(Proxy.Mono.Utility.PrxLog.Messages.RpcServer, "Request invalid opcode {0}", m.OpCode );

                RpcReply rh = new RpcReply( HRESULT.E_NOTIMPL );
                Message mh = new Message( m.ID, MessageEnum.RESULT, rh.GetBytes() );
                r.Reply( mh );
            }

            return 0;
        }

        // We make replies to the incoming messages...
        public static void Reply(int aResult, UInt32 aID, IMsgSrvReplyTarget aReplyTarget) {
            RpcReply re = new RpcReply(aResult);
            Message me = new Message(aID, MessageEnum.RESULT, re.GetBytes());

            aReplyTarget.Reply(me);
        }

        // ! Lazy-instantiation of the InstanceLogger whenever it's needed.
        private Proxy.Mono.Utility.PrxLog.InstanceLogger Log 
        { 
            get { 
                if ( instanceLogger == null )
                {
                    instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger( Debug.Log, this );
                }
                return instanceLogger;
            } 
        }
    }
}
