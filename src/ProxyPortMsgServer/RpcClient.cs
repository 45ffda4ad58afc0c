/*
 * Sends one RPC request and collects its result. InvokeDoItAsync gets a message ID from the
 * MessageServer with this object as reply target, then sends the RpcCommand bytes; Reply later
 * stores result_, decodes reply_ and sets done_. InvokeAsync waits on done_ for up to 30 seconds
 * and returns result_, while InvokeNoWait only sends.
 */
using Nito.AsyncEx;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
    // The RPC Client is the request made by a program.  The program sets up the request, sends it
    // asynchronously with Invoke() and waits for the reply.  We use the ID of the message to enable
    // us to make multiple simultaneous requests.
    public class RpcClient : IMsgSrvReplyTarget
    {
        private Object replyTarget_ = null;

        private RpcCommand request_;
        private RpcReply reply_;

        private MessageServer messageServer_;
        private AsyncAutoResetEvent done_;
        private int result_;

        Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;

        public RpcClient(MessageServer messageServer, uint aFunction)
        {
            Log.WriteInfo(Proxy.Mono.Utility.PrxLog.Messages.RpcClient, "RpcClient encoding outgoing function ({0})", aFunction );

            messageServer_ = messageServer;
            done_    = new AsyncAutoResetEvent(false);
            result_  = 0;
            request_ = new RpcCommand( aFunction );
        }

        public async Task<int> InvokeAsync()
        {
            if ( ( messageServer_ == null )
              || ( request_      == null )
              || ( request_.Function == 0 ) )
            {
                // A zero function code counts as invalid, so nothing is sent and no message ID is
                // requested.
                return HRESULT.E_INVALIDARG;
            }

            int hr = await InvokeDoItAsync();
            if ( HRESULT.FAILED( hr ) )
            {
                return hr;
            }

            // Waits 30000 ms for Reply; if it never arrives, E_IPC_TIMEOUT is returned and result_
            // is ignored.
            hr = await WaitAsync( 30000 );
            if ( HRESULT.FAILED( hr ) )
            {
                return hr;
            }

            // Holds what Reply stored: the server's result, E_IPC_FAILED after a disconnect, or
            // E_UNEXPECTED for any other message type.
            return result_;
        }

        // !!! This is unsafe...  There is no boomeranging of failed requests back to the invoker...
        public int InvokeNoWait()
        {
            if ( ( messageServer_ == null )
              || ( request_ == null )
              || ( request_.Function == 0 ) )
            {
                return HRESULT.E_INVALIDARG;
            }

            // The send runs on the thread pool and its status is not observed, so the 0 returned
            // only means the request was queued; nothing waits for the reply.
            Task.Run(
                async () =>
                {
                    await InvokeDoItAsync();
                    return;
                }
            );

            return 0;
        }

        async Task<int> InvokeDoItAsync()
        {
            Log.WriteInfo(Proxy.Mono.Utility.PrxLog.Messages.RpcClient, "InvokeDoItAsync invoking outgoing function ({0})", request_.Function);

            // Clears any signal left from an earlier call before sending, so a stale set cannot
            // satisfy the next wait.
            done_.Reset();

            // Ack -- structured tuples...
            var ( hri, id ) = await messageServer_.RequestMessageIDAsync( this );

            if ( HRESULT.FAILED( hri ) )
            {
                return hri;
            }
            Message m = new Message();
            m.ID = id;
            // The payload is the serialized command header and format string from
            // RpcCommand.GetBytes, addressed to RPC slot 0.
            m.SetMessage( Message.MakeSlotCommand( MessageEnum.DESTINATION_RPC, 0 ), request_.GetBytes() );

            return await messageServer_.RequestAsync( m );
        }

        async Task<int> WaitAsync( int timeout )
        {
            // flag is true only if done_ was set before the timeout; a timeout yields false rather
            // than an exception.
            bool flag = await done_.WaitAsync().TimeoutAfterDontTrow( TimeSpan.FromMilliseconds(timeout));

            return ( flag ) ? 0 : HRESULT.E_IPC_TIMEOUT;
        }

        // IMsgSrvReplyTarget inferface methods...
        public Object ReplyTarget
        {
            get { return replyTarget_; }
        }

        public int Reply( Message m )
        {
            switch (m.Type)
            {
                case MessageEnum.RESULT:
                        result_ = m.Result;
                        Log.WriteInfo(Proxy.Mono.Utility.PrxLog.Messages.RpcClient, "Reply received result (0x{0:X})", result_);
                        // Reply data is decoded only on success, using the request's format so
                        // RpcReply knows which return values to read.
                        if ( HRESULT.SUCCEEDED(result_) ) {
                            reply_ = new RpcReply( m, request_.Format );
                        }
                        done_.Set();
                    break;
                case MessageEnum.DISCONNECT:
                        Log.WriteWarning(Proxy.Mono.Utility.PrxLog.Messages.RpcClient, "Reply received disconnect!" );
                        result_ = HRESULT.E_IPC_FAILED;
                        done_.Set();
                    break;
                // Every branch sets done_, so a waiting InvokeAsync wakes for any message type,
                // not just results.
                default:
                        Log.WriteError(Proxy.Mono.Utility.PrxLog.Messages.RpcClient, "Reply received unexpected result {0}", m.Type );
                        result_ = HRESULT.E_UNEXPECTED;
                        done_.Set();
                    break;
            }

            return 0;
        }

        // ! Lazy-instantiation of the InstanceLogger whenever it's needed.
        private Proxy.Mono.Utility.PrxLog.InstanceLogger Log 
        { 
            get { 
                if ( instanceLogger == null )
                {
                    instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger( Transport.PrxNetClient.Debug.Log, this );
                }
                return instanceLogger;
            } 
        }
    }
}
