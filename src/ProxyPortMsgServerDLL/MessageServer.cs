/*
 * Runs a message channel over a pair of streams taken from a ClientApplication. It matches
 * outgoing requests to incoming replies and routes incoming requests to registered targets.
 * Connect builds the application and hooks its events; on success Start launches one background
 * task, ThreadProc, which waits for the streams and then loops reading messages, dispatching
 * replies by the slot in their ID and requests by their target slot. Callers get an ID from
 * RequestMessageIDAsync, which reserves one of 15 request slots, and then send through
 * RequestAsync; a final MSG_RESULT frees the slot and wakes one waiting caller. Writes share one
 * async lock, slot bookkeeping shares m_CriticalSection, and Disconnect or a peer disconnect stops
 * the task and sends MSG_ERR_DISCONNECT to every reply target still waiting.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Message = Proxy.Mono.Transport.MsgServer.Message;
using HRESULT = Proxy.Mono.Utility.PrxCom.HRESULT;
using ErrorEventArgs = Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs;

namespace Proxy.Mono.Transport.MsgServer

{
    /// <summary>
    /// Acts as its own reply target: ThreadProc hands this instance to each request target, so a
    /// target's answer goes out through Reply.
    /// </summary>
    public class MessageServer : IMsgSrvMessageServer, IMsgSrvReplyTarget, IDisposable
    {
        /// <summary>
        /// Write-only switches. Their values go to the ClientApplication created in Connect, and
        /// AutoStart also decides in the connect and start handlers who sends the start request and
        /// when ConnectSucceeded fires.
        /// </summary>
        public bool AutoStart { set { m_AutoStart = value; } }
        public bool AutoStop { set { m_AutoStop = value; } }

        /// <summary>
        /// Raised by the Notify methods further down, and only when something has subscribed.
        /// </summary>
        public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
        public event EventHandler<ErrorEventArgs> ConnectFailed;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;

        /// <summary>
        /// Fires at most once per Connect call; see NotifyConnectSucceeded.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        /// <summary>
        /// One entry of the fixed table of outstanding requests. m_ID holds the slot number in its
        /// low four bits and a per-use counter above them. m_Next links free slots into a singly
        /// linked list headed by m_nFreeRequest, and is -1 while a slot is in use or ends the list.
        /// </summary>
        private class RequestSlot
        {
            public bool m_IsFree;
            public int m_Next;
            public uint m_ID;
            public IMsgSrvReplyTarget m_ReplyTarget;
        }

        private bool disposed;

        /// <summary>
        /// True until Connect switches to the client side; on the client side, ThreadProc's cleanup
        /// sets it back to true.
        /// </summary>
        public bool IsServer => m_OnServerSideOfConnection;

        protected bool m_ConnectSucceededFired;
        protected bool m_TerminateThread;
        protected bool m_OnServerSideOfConnection;
        /// <summary>
        /// Set by each start request from the application and cleared by a stop request or when the
        /// reader loop ends; RequestMessageIDAsync hands out no IDs while it is false.
        /// </summary>
        protected bool m_ReadyToAcceptRequests;
        /// <summary>
        /// Chosen again at each start request; decides the header format for every read and write.
        /// </summary>
        protected bool m_UseV2Headers;
        protected bool m_AutoStart;
        protected bool m_AutoStop;
        /// <summary>
        /// Tells the first start request apart from later ones, which make the reader switch to new
        /// streams.
        /// </summary>
        protected bool m_GotFirstRequestStart;
        /// <summary>
        /// Set by a stop request so that the next start request asks the application to start
        /// incoming data again.
        /// </summary>
        protected bool m_Stopped;
        /// <summary>
        /// Tells GetMessageAsync that a failed read comes from a stream switch and not from a
        /// disconnect.
        /// </summary>
        protected bool m_Restart;
        private bool allowUntrustedCertificate;

        private string programName;
        private string displayName;
        private string enduserClientAddr;
        public Dictionary<string, string> ApplicationParameters;
        private ushort[] overriddenInteroperabilityIds;
        public bool AllowUntrustedCertificate => allowUntrustedCertificate;

        public string ProgramName => programName;

        public string DisplayName => displayName;

        public string EnduserClientAddr => enduserClientAddr;

        protected Guid? AppSpecificProcessId;
        protected ClientApplication application;
        private System.IO.Stream outgoingStream;
        private System.IO.Stream incomingStream;
        /// <summary>
        /// Threshold the requested outgoing version must reach before V2 headers are used.
        /// </summary>
        private int protocolVersionForV2Headers;
        private Task msgServerThread;
        /// <summary>
        /// Overwritten by each application event; ThreadProc enters its read loop only if this
        /// holds a success value when reading begins.
        /// </summary>
        private int m_ConnectionResult;
        /// <summary>
        /// m_BeginReading is auto-reset and lets the reader pass once per BeginReading from the
        /// application. m_BeginWriting is manual-reset and stays open once the streams are known,
        /// so any number of RequestMessageIDAsync callers get through. m_Signal is auto-reset and
        /// wakes one caller waiting for a free slot each time a slot is freed.
        /// </summary>
        private AsyncAutoResetEvent m_BeginReading;
        private AsyncManualResetEvent m_BeginWriting;
        private AsyncAutoResetEvent m_Signal;

        /// <summary>
        /// Serialises whole-message writes, so bytes from two senders are never mixed on
        /// outgoingStream.
        /// </summary>
        private AsyncLock m_PutMessageInterlock;
        private PrxCriticalSection m_CriticalSection;

        /// <summary>
        /// Counted with Interlocked because PutMessageAsync can run on several threads at once.
        /// </summary>
        protected int m_lPutMessageCounter;
        protected int m_lPutMessageDbRowCounter;

        /// <summary>
        /// Head of the free-slot list; -1 when all 15 usable slots are taken.
        /// </summary>
        private int m_nFreeRequest;
        /// <summary>
        /// Both are set in InitRequests: m_nInc is the step added to a slot's ID on each reuse, and
        /// m_nMask extracts the slot from an ID.
        /// </summary>
        private uint m_nInc;
        private uint m_nMask;
        private object replyTarget;
        private RequestSlot[] m_Requests;
        private Queue<Message> m_RequestQueue;
        /// <summary>
        /// Handlers for incoming requests, keyed by the message's TargetSlot and filled by
        /// RegisterRequestTarget.
        /// </summary>
        private Dictionary<int, IMsgSrvRequestTarget> m_RequestTargets;
        private int m_CountReplysHandled;
        private int m_CountReplysIgnored;
        private int m_CountRequestsHandled;
        private int m_CountRequestsIgnored;

        /// <summary>
        /// Builds the slot table before any connection exists, so IDs can be handed out as soon as
        /// a start request makes the server ready. The connection result starts as S_FALSE, and the
        /// server-side flag stays true until Connect changes it.
        /// </summary>
        public MessageServer(Guid? appSpecificProcessId = null)
        {
            Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] constructed", GetHashCode());
            AppSpecificProcessId = appSpecificProcessId;
            m_AutoStart = true;
            m_AutoStop = true;
            // With this value, V2 headers are chosen only if the requested version is
            // Int32.MaxValue.
            protocolVersionForV2Headers = Int32.MaxValue;
            m_ConnectionResult = HRESULT.S_FALSE;
            // Every rights bit is set until the peer restricts them through OnAppRestrictRights.
            RightsMask = UInt32.MaxValue;
            m_PutMessageInterlock = new AsyncLock();
            m_CriticalSection = new PrxCriticalSection();
            m_BeginReading = new AsyncAutoResetEvent(false);
            m_BeginWriting = new AsyncManualResetEvent(false);
            m_Signal = new AsyncAutoResetEvent(false);
            m_ConnectSucceededFired = false;
            m_TerminateThread = false;
            m_OnServerSideOfConnection = true;
            m_ReadyToAcceptRequests = false;
            m_UseV2Headers = false;
            m_GotFirstRequestStart = false;
            m_Stopped = false;
            m_Restart = false;
            m_lPutMessageCounter = 0;
            m_lPutMessageDbRowCounter = 0;
            m_CountReplysHandled = 0;
            m_CountReplysIgnored = 0;
            m_CountRequestsHandled = 0;
            m_CountRequestsIgnored = 0;
            InitRequests();
            m_RequestQueue = new Queue<Message>();
            m_RequestTargets = new Dictionary<int, IMsgSrvRequestTarget>();
            ApplicationParameters = new Dictionary<string, String>();
        }
        ~MessageServer()
        {
            Log.WriteDebug("~MessageServer[0x{0:x}]", GetHashCode());
            Dispose(false);
        }
        /// <summary>
        /// Only records that disposal happened and logs whether Dispose or the finalizer caused it;
        /// any later call returns at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] Disposed via {1}", GetHashCode(), disposing ? "Dispose" : "finalizer");
            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException if the slot already has a target, so each slot
        /// can be registered only once.
        /// </summary>
        public void RegisterRequestTarget(int targetSlot, IMsgSrvRequestTarget target)
        {
            m_RequestTargets.Add(targetSlot, target);
        }
        /// <summary>
        /// Launches the reader task only while msgServerThread is null; InternalDisconnect clears
        /// it after the task ends, which lets a later connection start a new one. An exception
        /// escaping ThreadProc is logged and ends the task without being rethrown. The return value
        /// is S_OK whether or not a task was started.
        /// </summary>
        public virtual int Start()
        {
            m_CriticalSection.Lock(() =>
            {
                if (msgServerThread == null)
                {
                    msgServerThread = Task.Run(async () =>
                    {
                        try
                        {
                            await ThreadProc();
                        }
                        catch (Exception e)
                        {
                            Log.WriteError(32768ul, "ThreadProc Got exception: {0}", e.Message);
                            Log.WriteException(32768ul, e);
                        }
                        return;
                    });
                }
            });
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Returns false when there is no application; otherwise returns what the application
        /// reports for its incoming start request.
        /// </summary>
        public bool RequestStart()
        {
            return (application == null ? false : application.RequestStartIncoming());
        }

        /// <summary>
        /// Reserves a request slot for ReplyTarget and returns a new message ID that encodes the
        /// slot, so ThreadProc can route replies back. It first waits until the outgoing stream is
        /// known. It then loops: under the lock it refuses if the server is not ready, and
        /// otherwise takes a free slot. If no slot is free, it waits on m_Signal and retries after
        /// each wake or 30-second timeout.
        /// </summary>
        public async Task<(int, uint)> RequestMessageIDAsync(IMsgSrvReplyTarget ReplyTarget)
        {
            var slot = 0;
            uint id = 0;
            await m_BeginWriting.WaitAsync();  // wait until threadproc says everything has bee read.
            bool done = false;
            while (!done)
            {
                lock (m_CriticalSection)
                {
                    if (!m_ReadyToAcceptRequests)
                    {
                        Log.WriteError(32768ul, "RequestMessageIDAsync refused request because ReadyToAcceptRequests=FALSE");
                        // Returns this code with ID zero. The loop also ends here if the server
                        // stops being ready while the caller is waiting for a slot.
                        return (unchecked((int)0x8A0F020A), id);
                    }
                    m_CriticalSection.threadId = Task.CurrentId ?? -1;

                    // After InitRequests the free list runs 15, 14, ..., 1, so the first caller
                    // gets slot 15.
                    slot = GetRequest();
                    if (slot != -1)
                    {
                        RequestSlot request = m_Requests[slot];
                        // Each reuse adds 16 to the slot's ID: slot 3 starts at 3 and hands out
                        // 19, then 35, and 35 & 15 is 3 again. Because 2^32 is a multiple of 16,
                        // wraparound keeps the low bits equal to the slot, so for slots 1 to 15
                        // the ID is never zero and the loop body runs once.
                        do
                        {
                            request.m_ID += m_nInc;
                        } while (request.m_ID == 0);
                        request.m_ReplyTarget = ReplyTarget;
                        id = request.m_ID;
                        done = true;
                        // Exits the while loop directly, skipping the wait below.
                        break;
                    }
                }
                try
                {
                    // A false result counts as a timeout and the loop simply tries again, so a
                    // caller keeps waiting for as long as the server stays ready and every slot
                    // stays busy.
                    if (!(await m_Signal.WaitAsync().TimeoutAfterDontTrow(TimeSpan.FromMilliseconds(30000))))
                    {
                        Log.WriteWarning(32768ul, "RequestMessageIDAsync wait on m_Signal timed out! Looping to try again...");
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError(32768ul, "RequestMessageIDAsync wait on m_Signal raised exception: {0}", e.Message);
                }
            }
            return (HRESULT.S_OK, id);
        }

        /// <summary>
        /// Logs the message and writes it. No slot is reserved here; replies are routed only by the
        /// slot bits of the message's ID, so that ID has to come from RequestMessageIDAsync.
        /// </summary>
        public async Task<int> RequestAsync(Message message)
        {
            DebugMessage("RequestAsync sending message: ", message);
            return await PutMessageAsync(message);
        }
        /// <summary>
        /// Writes a reply synchronously under the same lock as PutMessageAsync, so replies and
        /// requests are never mixed on the stream. The writer is created with leaveOpen true, so
        /// disposing it leaves outgoingStream open.
        /// </summary>
        public int Reply(Message message)
        {
            using (m_PutMessageInterlock.Lock())
            {
                using (BinaryWriter writer = new BinaryWriter(outgoingStream, Encoding.UTF8, true))
                {
                    message.Write(writer, m_UseV2Headers);
                    return HRESULT.S_OK;
                }
            }
        }
        public object ReplyTarget
        {
            get { return replyTarget; }
            set { replyTarget = value; }
        }
        public ConnectionInfo CurrentConnection { get { return (application == null ? null : application.CurrentConnection); } }

        /// <summary>
        /// Starts a client-side connection and always returns S_OK; the outcome arrives through the
        /// application's events handled below. Events and flags are reset first, so a leftover
        /// signal or ConnectSucceeded flag from an earlier connection can neither release the
        /// reader nor suppress the event.
        /// </summary>
        public int Connect(string moniker, int stationAddr, string p_name, string systemAddr,
        Asf.ItemNameType itemnametype, string messageServer, string username, string password,
        Asf.MediumType throughPeerMedium, Asf.MediumType throughProviderMedium, int timeout)
        {
            Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] connecting to {1} on port {2}...", GetHashCode(), systemAddr, stationAddr);

            m_BeginReading.Reset();
            m_BeginWriting.Reset();
            m_TerminateThread = false;
            m_ConnectSucceededFired = false;
            m_GotFirstRequestStart = false;

            m_OnServerSideOfConnection = false;
            application = new ClientApplication(false, null, m_AutoStart, m_AutoStop, AppSpecificProcessId);
            application.ConnectFailed += OnAppConnectFailed;
            application.ConnectSucceeded += OnAppConnectSucceeded;
            application.Disconnected += OnAppDisconnected;
            application.ConnectionProgress += OnAppConnectionProgress;
            application.GeneralFailureError += OnAppGeneralFailureError;
            application.MediumStart += OnAppMediumStart;
            application.RequestStart += OnAppRequestStart;
            application.BeginReading += OnAppBeginReading;
            application.RequestStop += OnAppRequestStop;
            application.AllowUntrustedCertificate = AllowUntrustedCertificate;
            application.ProgramName = ProgramName;
            // An empty display name is passed on as null.
            application.NetworkName = (string.IsNullOrEmpty(DisplayName)? null : DisplayName) ;
            application.EnduserClientAddr = EnduserClientAddr;
            if (OverriddenInteroperabilityIds != null)
            {
                application.OverriddenInteroperabilityIds = OverriddenInteroperabilityIds;
            }
            application.Connect(moniker, stationAddr, p_name, systemAddr, "", itemnametype, messageServer,
            username, password, throughPeerMedium, throughProviderMedium, timeout);

            return HRESULT.S_OK;
        }

        public ushort[] OverriddenInteroperabilityIds { get => overriddenInteroperabilityIds; }

        /// <summary>
        /// The CloseData and OnDisconnect hooks run while the application and streams still exist.
        /// InternalDisconnect then closes the application and stops the reader.
        /// </summary>
        public int Disconnect()
        {
            Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] Disconnect()", GetHashCode());
            CloseData(HRESULT.S_OK);
            OnDisconnect();
            InternalDisconnect();
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Background reader for one connection. It takes the outgoing stream, opens m_BeginWriting
        /// and waits for BeginReading from the application. If termination was requested in the
        /// meantime, or the connection result is not a success, it ends without reading. Otherwise
        /// it dispatches each message until a read fails for good or termination is requested, and
        /// its cleanup then answers every waiting requester.
        /// </summary>
        private async Task ThreadProc()
        {
            Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] ThreadProc starting...", GetHashCode());
            if (m_TerminateThread)
            {
                return;
            }
            // Opening m_BeginWriting here lets RequestMessageIDAsync callers move on to the
            // readiness check before reading starts.
            outgoingStream = application.OutgoingStream;
            m_BeginWriting.Set();
            await m_BeginReading.WaitAsync();
            if (m_TerminateThread)
            {
                return;
            }
            if (HRESULT.SUCCEEDED(m_ConnectionResult))
            {
                Log.WriteInfo(32768ul, "ThreadProc entering loop to process requests...");
                Message message = null;
                var hrMessage = HRESULT.S_OK;
                try
                {
                    while (!m_TerminateThread)
                    {
                        // The section is locked around the slot and target lookups below and
                        // unlocked before any reply or request target runs, so callbacks never
                        // hold it.
                        var critlock = new SimpleLock(ref m_CriticalSection, false);
                        (hrMessage, message) = await GetMessageAsync();
                        // A failed read stops the loop and blocks new IDs. S_FALSE from a restart
                        // is neither a failure nor a message, so the loop just goes round again.
                        if (HRESULT.FAILED(hrMessage))
                        {
                            Log.WriteInfo(32768ul, "ThreadProc Terminating thread.");
                            m_ReadyToAcceptRequests = false;
                            m_TerminateThread = true;
                        }
                        if (m_TerminateThread)
                        {
                            critlock.Unlock();
                            return;
                        }
                        if (hrMessage != HRESULT.S_FALSE)
                        {
                            DebugMessage("Thread got GetMessage:", message);

                            critlock.Lock();
                            if (message.IsResult)
                            {
                                RequestSlot Request;
                                // The low four bits of the ID name the slot, so ID 0x23 maps to
                                // slot 3. Slot 0 is never handed out, so results for it are only
                                // logged.
                                var nRequestSlot = (int)(message.ID & m_nMask);
                                if (nRequestSlot != 0)
                                {
                                    Request = m_Requests[nRequestSlot];
                                    IMsgSrvReplyTarget replyTarget = Request.m_ReplyTarget;
                                    if (Request.m_IsFree)
                                    {
                                        Log.WriteError(32768ul, "ThreadProc error processing message result, request slot({0}) IS MARKED FREE", nRequestSlot);
                                    }
                                    else if (replyTarget == null)
                                    {
                                        Log.WriteError(32768ul, "ThreadProc error processing message result, request slot({0}) NO REPLY TARGET", nRequestSlot);
                                    }
                                    else
                                    {
                                        Log.WriteDebug(32768ul, "ThreadProc processing message result, request slot({0})", nRequestSlot);
                                    }
                                    critlock.Unlock();
                                    // These checks are repeated outside the lock, using the target
                                    // copied while the lock was held.
                                    if (!Request.m_IsFree && (replyTarget != null))
                                    {
                                        m_CountReplysHandled++;
                                        var hr = replyTarget.Reply(message);
                                        if (HRESULT.FAILED(hr))
                                        {
                                            Log.WriteError(32768ul, "ThreadProc error processing message reply, request slot({0}), error(0x{1:X})", nRequestSlot, hr);
                                        }
                                        // Only a final MSG_RESULT frees the slot and wakes one
                                        // waiting requester. Other result-flagged types leave the
                                        // slot reserved, so later replies with the same ID still
                                        // reach the target.
                                        if (message.Type == Message.MsgType.MSG_RESULT)
                                        {
                                            m_CriticalSection.Lock(() =>
                                            {
                                                Log.WriteDebug(32768ul, "ThreadProc freeing reply, request slot({0})", nRequestSlot);
                                                Request.m_ReplyTarget = null;
                                                FreeRequest(nRequestSlot);
                                                m_Signal.Set();
                                            });
                                        }
                                    }
                                    else
                                    {
                                        Log.WriteInfo(32768ul, "ThreadProc IGNORING reply, request slot({0}) because bIsFree={1} and pReplyTarget={2}", nRequestSlot, Request.m_IsFree, replyTarget);
                                        m_CountReplysIgnored++;
                                    }
                                }
                                else
                                {
                                    critlock.Unlock();
                                    Log.WriteInfo(32768ul, "ThreadProc IGNORING reply, request slot({0}) because slot is zero", nRequestSlot);
                                    m_CountReplysHandled++;
                                }
                            }
                            else
                            {
                                var targetSlot = (int)message.TargetSlot;
                                // Requests are answered through this server's Reply, which writes
                                // directly to outgoingStream.
                                IMsgSrvReplyTarget replyTarget = this;
                                IMsgSrvRequestTarget target = null;
                                try
                                {
                                    m_RequestTargets.TryGetValue(targetSlot, out target);
                                }
                                catch (Exception) { }
                                if (target != null)
                                {
                                    m_CountRequestsHandled++;
                                }
                                else
                                {
                                    Log.WriteError(32768ul, "ThreadProc no request target for issuing request!");
                                    m_CountRequestsIgnored++;
                                }

                                critlock.Unlock();
                                if (target != null)
                                {
                                    int hr = target.Request(message, replyTarget);
                                    if (HRESULT.FAILED(hr))
                                    {
                                        Log.WriteError(32768ul, "ThreadProc error processing message request, error(0x{0:X})", hr);
                                    }
                                }
                            }
                            Log.WriteDebug(32768ul, "ThreadProc message processing complete");
                            message = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] Thread caught exception!", GetHashCode());
                    Log.WriteException(32768ul, e);
                }
                finally
                {
                    Log.WriteInfo(32768ul, "MessageServer[0x{0:x}] Thread exited loop, cleaning up!", GetHashCode());
                    // Each request still holding a slot receives MSG_ERR_DISCONNECT, so waiting
                    // callers get a disconnect result.
                    SignalAllRequests();
                    // On the client side, the flag that Connect cleared is set back to true
                    // instead of calling CloseData.
                    if (m_OnServerSideOfConnection)
                    {
                        CloseData(hrMessage);
                    }
                    else
                    {
                        m_OnServerSideOfConnection = true;
                    }
                }
            }
        }
        /// <summary>
        /// A null message and an exception from the read both count as end of stream. If a start
        /// request has marked a restart, the method waits for the next BeginReading, which installs
        /// the new streams, and then returns S_FALSE. Otherwise it returns peer disconnect, which
        /// ThreadProc treats as a failure and stops on.
        /// </summary>
        protected virtual async Task<(int hr, Message message)> GetMessageAsync()
        {
            try
            {
                var message = await Message.ReadMessage(incomingStream, m_UseV2Headers);
                if (message != null)
                {
                    return (HRESULT.S_OK, message);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(32768ul, e);
            }
            if (m_Restart)
            {
                Log.WriteInfo(32768ul, "GetMessageAsync: Restart is set, waiting for OnAppBeginReading()");
                m_Restart = false;
                await m_BeginReading.WaitAsync();
                Log.WriteInfo(32768ul, "GetMessageAsync: Restarting");
                return (HRESULT.S_FALSE, null);
            }
            Log.WriteError(32768ul, "GetMessageAsync: Returning error E_NETSESSION_PEER_DISCONNECT");
            return (HRESULT.E_NETSESSION_PEER_DISCONNECT, null);
        }
        /// <summary>
        /// Returns the same code RequestMessageIDAsync uses for a refusal when no outgoing stream
        /// is known yet. The counters go up before the lock is taken, so they also count messages
        /// whose write later throws.
        /// </summary>
        protected virtual async Task<int> PutMessageAsync(Message message)
        {
            if (outgoingStream == null)
            {
                return unchecked((int)0x8A0F020A);
            }
            Interlocked.Increment(ref m_lPutMessageCounter);

            if (message.Type == Message.MsgType.MSG_DB_ROW)
            {
                Interlocked.Increment(ref m_lPutMessageDbRowCounter);
            }
            using (await m_PutMessageInterlock.LockAsync())
            {
                await message.WriteAsync(outgoingStream,m_UseV2Headers);
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Hooks for subclasses, called from the handlers below; here they do nothing.
        /// </summary>
        protected virtual void OnConnect() { }
        protected virtual void OnRequestStart() { }
        protected virtual void OnRequestStop() { }
        protected virtual void OnDisconnect() { }
        protected virtual void OnViewerEnteredJoint(WireProtocolViewerEnteredJointArgs e) { }
        protected virtual void OnViewerLeftJoint(WireProtocolViewerEnteredJointArgs e) { }
        // event handling
        private void OnAppDisconnected(object sender, DisconnectedEventArgs e)
        {
            // Marks the connection as not succeeded, runs the hook, and tears down the application
            // and reader. It then raises Disconnected with the application's result code.
            m_ConnectionResult = HRESULT.S_FALSE;
            OnDisconnect();
            InternalDisconnect();
            NotifyDisconnected(e.HResult);
        }
        /// <summary>
        /// Records success before Start, so the reader will enter its loop once BeginReading
        /// arrives.
        /// </summary>
        private void OnAppConnectSucceeded(object sender, ConnectedEventArgs e)
        {
            OnConnect();
            m_ConnectionResult = HRESULT.S_OK;
            Start();
            // If AutoStart is on but the application did not start by itself, a start request is
            // sent and ConnectSucceeded waits for OnAppRequestStart; otherwise the event fires
            // now.
            if (m_AutoStart && !application.DidAutoStart)
            {
                RequestStart();
            }
            else
            {
                NotifyConnectSucceeded();
            }
        }
        private void OnAppConnectFailed(object sender, ErrorEventArgs e)
        {
            m_ConnectionResult = HRESULT.E_FAIL;
            NotifyConnectFailed(e.Exception);
        }
        private void OnAppConnectionProgress(object sender, ConnectionProgressEventArgs e)
        {
            // Progress values overwrite the stored result, so ThreadProc sees whatever state the
            // last event left.
            m_ConnectionResult = (int)e.Progress; //not really HRESULT 
            NotifyConnectionProgress(e.Progress);
        }
        private void OnAppGeneralFailureError(object sender, ErrorEventArgs e)
        {
            m_ConnectionResult = HRESULT.E_FAIL;
            NotifyGeneralFailureError(e.Exception);
        }
        /// <summary>
        /// The first start request only marks the server ready. A later one, while the reader is
        /// alive, switches to new streams: m_Restart and a reset m_BeginReading make the read that
        /// fails on the old stream wait in GetMessageAsync until OnAppBeginReading. All pending
        /// requests are failed with a disconnect, and the new outgoing stream is taken.
        /// </summary>
        private void OnAppRequestStart (object sender, EventArgs e)
        {
            Log.WriteDebug(32768ul, "OnAppRequestStart");
            if (m_GotFirstRequestStart  && !m_TerminateThread)
            {
                Log.WriteDebug(32768ul, "OnAppRequestStart setting m_Restart and resetting m_BeginReading");
                m_Restart = true;
                m_BeginReading.Reset();
                SignalAllRequests();
                outgoingStream = application.OutgoingStream;
            }
            m_GotFirstRequestStart = true;
            // V2 headers are used only if the requested version reaches
            // protocolVersionForV2Headers.
            m_UseV2Headers = application.OutgoingMediumRequestedVersion >= protocolVersionForV2Headers;
            m_ReadyToAcceptRequests = true;
            OnRequestStart();
            // After a stop, incoming data must be asked to start again before the start sequence
            // is sent.
            if (m_Stopped)
            {
                application.RequestStartIncoming();
                m_Stopped = false;
            }
            application.SendMediumStartSequence();
            // With AutoStart, this is where ConnectSucceeded is raised on the connect path that
            // sent RequestStart; NotifyConnectSucceeded keeps it to a single firing.
            if (m_AutoStart)
            {
                NotifyConnectSucceeded();
            }
        }
        /// <summary>
        /// Replaces the whole rights mask with the value carried by the event.
        /// </summary>
        private void OnAppRestrictRights(object sender, WireProtocolRestrictRights e)
        {
            Log.WriteDebug(32768ul, "OnAppRestrictRights rights mask {0}", e.RightsMask);
            RightsMask = e.RightsMask;
        }
        private void OnAppMediumStart(object sender, EventArgs e)
        {
            Log.WriteDebug(32768ul, "OnAppMediumStart");
        }
        /// <summary>
        /// Installs the application's current streams before releasing both the reader and the
        /// requesters, so neither uses an old stream.
        /// </summary>
        private void OnAppBeginReading(object sender, EventArgs e)
        {
            Log.WriteDebug(32768ul, "OnAppBeginReading called.");
            incomingStream = application.IncomingStream;
            outgoingStream = application.OutgoingStream;
            Log.WriteDebug(32768ul, "OnAppBeginReading setting m_BeginReading");
            m_BeginReading.Set();
            m_BeginWriting.Set();
        }
        /// <summary>
        /// Blocks new IDs first, then resets the outgoing stream and sends the stop sequence;
        /// m_Stopped makes the next start request restart incoming data.
        /// </summary>
        private void OnAppRequestStop (object sender, EventArgs e)
        {
            Log.WriteDebug(32768ul, "OnAppRequestStop");
            m_ReadyToAcceptRequests = false;
            OnRequestStop();
            m_Stopped = true;
            application.ResetOutgoingStream();
            application.SendMediumStopSequence();
        }
        private void OnAppViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs e)
        {
            OnViewerEnteredJoint(e);
        }
        private void OnAppViewerLeftJoint(object sender, WireProtocolViewerEnteredJointArgs e)
        {
            OnViewerLeftJoint(e);
        }

        /// <summary>
        /// Fires once per connection, because the flag is reset only in Connect. If nothing is
        /// subscribed, the flag is not set, so a later call can still fire the event.
        /// </summary>
        protected void NotifyConnectSucceeded()
        {
            if (ConnectSucceeded != null && !m_ConnectSucceededFired)
            {
                m_ConnectSucceededFired = true;
                ConnectSucceeded(this, new ConnectedEventArgs());
            }
        }
        /// <summary>
        /// Like the other Notify methods, this raises its event only when something has subscribed.
        /// </summary>
        protected void NotifyConnectFailed(Exception e)
        {
            if (ConnectFailed != null)
            {
                ConnectFailed(this, new ErrorEventArgs(e));
            }
        }
        protected void NotifyGeneralFailureError(Exception e)
        {
            if (GeneralFailureError != null)
            {
                GeneralFailureError(this, new ErrorEventArgs(e));
            }
        }

        protected void NotifyDisconnected(int hr)
        {
            if (Disconnected != null)
            {
                Disconnected(this, new DisconnectedEventArgs(hr));
            }
        }
        protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState progress)
        {
            if (ConnectionProgress != null)
            {
                ConnectionProgress(this, new ConnectionProgressEventArgs(progress));
            }
        }
        /// <summary>
        /// Hook for subclasses to close their data. Disconnect calls it with S_OK, and the
        /// server-side reader cleanup calls it with the last read result.
        /// </summary>
        protected virtual void CloseData(int hrReason) { }

        /// <summary>
        /// Closes and unhooks the application, sets the terminate flag and opens both events, so a
        /// reader waiting on m_BeginReading wakes and sees the flag. It blocks for up to 30 seconds
        /// on the reader task and clears the reference whether or not the task finished, so Start
        /// can create a new one.
        /// </summary>
        private void InternalDisconnect()
        {
            Log.WriteInfo("MessageServer[0x{0:x}] InternalDisconnect {1} via {2}, {3}",
                GetHashCode(), CurrentConnection?.Station, CurrentConnection?.Protocol, CurrentConnection?.Application);
            if (application != null)
            {
                application.Close(false);
                application.ConnectFailed -= OnAppConnectFailed;
                application.ConnectSucceeded -= OnAppConnectSucceeded;
                application.Disconnected -= OnAppDisconnected;
                application.ConnectionProgress -= OnAppConnectionProgress;
                application.GeneralFailureError -= OnAppGeneralFailureError;
                application.MediumStart -= OnAppMediumStart;
                application.RequestStart -= OnAppRequestStart;
                application.BeginReading -= OnAppBeginReading;
                application.RequestStop -= OnAppRequestStop;
                if (m_OnServerSideOfConnection)
                {
                    application.ViewerEnteredJoint -= OnAppViewerEnteredJoint;
                    application.ViewerLeftJoint -= OnAppViewerLeftJoint;
                    application.RestrictRights -= OnAppRestrictRights;
                }
            }
            m_TerminateThread = true;
            m_BeginReading.Set();
            m_BeginWriting.Set();
            if (msgServerThread != null)
            {
                msgServerThread.Wait(30 * 1000);
                msgServerThread = null;
            }
            ReplyTarget = null;
        }
        /// <summary>
        /// Sends MSG_ERR_DISCONNECT with ID 0 to each slot that still has a reply target, then
        /// frees the slot and wakes one waiter per freed slot. The lock is released around each
        /// Reply call, so a target can run code that takes the lock.
        /// </summary>
        private void SignalAllRequests()
        {
            var critlock = new SimpleLock(ref m_CriticalSection, true); //true to not unlock it while leaving this function
            Log.WriteInfo(32768ul, "SignalAllRequests");
            Message message = new Message(0, Message.MsgType.MSG_ERR_DISCONNECT);
            // Slot 0 is reserved, so the scan covers slots 1 to 15.
            for (int i = 1; i < 16; i++)
            {
                RequestSlot request = m_Requests[i];
                if (request.m_ReplyTarget != null)
                {
                    Log.WriteDebug(32768ul, "SignalAllRequests replying with disconnect, request slot({0})", i);
                    IMsgSrvReplyTarget replyTarget = request.m_ReplyTarget;
                    critlock.Unlock();
                    replyTarget.Reply(message);
                    critlock.Lock();
                    // The target is cleared before FreeRequest, whose checks expect a busy slot
                    // with no target.
                    request.m_ReplyTarget = null;
                    FreeRequest(i);
                    m_Signal.Set();
                }
            }
            critlock.Unlock();
        }
        /// <summary>
        /// Pops the head of the free list, marks that slot busy and unlinks it; returns -1 when the
        /// list is empty. RequestMessageIDAsync calls it while holding the lock.
        /// </summary>
        private int GetRequest()
        {
            int nRequestSlot = m_nFreeRequest;
            if (nRequestSlot != -1)
            {
                m_Requests[nRequestSlot].m_IsFree = false;
                m_nFreeRequest = m_Requests[nRequestSlot].m_Next;
                m_Requests[nRequestSlot].m_Next = -1;
            }
            Log.WriteDebug(32768ul, "GetRequest returns {0}", nRequestSlot);
            return nRequestSlot;
        }

        /// <summary>
        /// Pushes the slot onto the head of the free list. Freeing slot 0, a slot that is already
        /// free, or one that still has a target is logged as a warning, and the push happens
        /// anyway.
        /// </summary>
        private void FreeRequest(int nRequestSlot)
        {
            if ((nRequestSlot == 0) || (m_Requests[nRequestSlot].m_IsFree != false) || (m_Requests[nRequestSlot].m_ReplyTarget != null))
            {
                Log.WriteWarning(32768ul, "FreeRequest called in ERROR: i={0}, IsFree={1}, ReplyTarget={2}, OwnerThreadId={3}", nRequestSlot, m_Requests[nRequestSlot].m_IsFree, (m_Requests[nRequestSlot].m_ReplyTarget == null ? "null" : m_Requests[nRequestSlot].m_ReplyTarget.ToString()), m_CriticalSection.threadId);
            }
            m_Requests[nRequestSlot].m_IsFree = true;
            m_Requests[nRequestSlot].m_Next = m_nFreeRequest;
            m_nFreeRequest = nRequestSlot;
        }
        /// <summary>
        /// m_nInc becomes the smallest power of two not below the table size of 16, so it is 16,
        /// and m_nMask is 15 (binary 1111). Slot 0 is set up busy and kept off the free list, so an
        /// ID whose low bits are 0 matches no request. Slots 1 to 15 are marked busy and then freed
        /// in order, so FreeRequest's checks pass. Each push goes to the head, leaving the list as
        /// 15, 14, ..., 1, with slot 1 ending it at -1.
        /// </summary>
        private void InitRequests()
        {
            m_nInc = 1;
            while (m_nInc < 16)
            {
                m_nInc <<= 1;
            }
            m_nMask = m_nInc - 1;
            m_Requests = new RequestSlot[16];
            m_nFreeRequest = -1;
            m_Requests[0] = new RequestSlot();
            m_Requests[0].m_IsFree = false;
            m_Requests[0].m_ID = 0;
            m_Requests[0].m_Next = 0;
            m_Requests[0].m_ReplyTarget = null;
            m_CriticalSection.Lock(() =>
            {
                for (int i = 1; i < 16; i++)
                {
                    m_Requests[i] = new RequestSlot();
                    m_Requests[i].m_IsFree = false;
                    m_Requests[i].m_ID = (uint)i;
                    m_Requests[i].m_ReplyTarget = null;
                    FreeRequest(i);
                }
            });
        }
        /// <summary>
        /// Starts with every bit set, and OnAppRestrictRights replaces it.
        /// </summary>
        public uint RightsMask { get; set; }

        /// <summary>
        /// Logs one line per message with its slot, ID, type, size and a type-specific suffix. Some
        /// branches read from message.Reader, so the reader is rewound to the start afterwards;
        /// later code then reads the payload from the beginning.
        /// </summary>
        private void DebugMessage(string prefix, Message message)
        {
            string rest = "";
            if (message.Type == Message.MakeSlotCommand(Message.MsgType.MSG_RPC_CMD_INVOKE, 0))
            {
                RpcCommand cmd = new RpcCommand(message);
                rest = string.Format(" = MSG_RPC_CMD_INVOKE nFunction={0}", cmd.Function);
            }
            else if (message.Type == Message.MsgType.MSG_ERR_DISCONNECT)
            {
                rest = " = MSG_ERR_DISCONNECT!";
            }
            else if (message.Type == Message.MsgType.MSG_RESULT)
            {
                // A result of 8 or more bytes carries data after its code, 4 to 7 bytes carries
                // the code only, and shorter results get no suffix.
                if (message.Size >= 8)
                {
                    rest = string.Format(" = MSG_RESULT with data, hr={0:X}", message.Result);
                }
                else
                if (message.Size >= 4)
                {
                    rest = string.Format(" = MSG_RESULT hr={0:X}", message.Result);
                }
            }
            else if (message.Type == Message.MsgType.MSG_DB_DATASET)
            {
                if (message.Size > 0)
                {
                    string dataset = Encoding.UTF8.GetString(message.Data, 0, (int)message.Size);
                    rest = string.Format(" = MSG_DB_DATASET({0})", dataset);
                }
            }
            else if (message.Type == Message.MsgType.MSG_DB_FLAGS)
            {
                var flags = message.Reader.ReadUInt16();
                rest = string.Format(" = MSG_DB_FLAGS({0:X})", flags);
            }
            else if (message.Type == Message.MsgType.MSG_DB_QUERY)
            {
                rest = " = MSG_DB_QUERY";
            }
            else if (message.Type == Message.MsgType.MSG_DB_QUERYEX)
            {
                var count = (new Record(message.Data)).GetNumFields();
                rest = string.Format(" = MSG_DB_QUERYEX({0} params)", count);
            }
            else if (message.Type == Message.MsgType.MSG_DB_SET)
            {
                var count = (new Record(message.Data)).GetNumFields();
                rest = string.Format(" = MSG_DB_SET({0} fields)", count);
            }
            else if (message.Type == Message.MsgType.MSG_DB_GET)
            {
                rest = " = MSG_DB_GET";
            }
            else if (message.Type == Message.MsgType.MSG_DB_DELETE)
            {
                rest = " = MSG_DB_DELETE";
            }
            else if (message.Type == Message.MsgType.MSG_DB_SET_GET)
            {
                var count = (new Record(message.Data)).GetNumFields();
                rest = string.Format(" = MSG_DB_SET_GET({0} fields)", count);
            }
            else if (message.Type == Message.MsgType.MSG_DB_NOTIFICATION)
            {
                rest = " = MSG_DB_NOTIFICATION";
            }
            else if (message.Type == Message.MsgType.MSG_DB_DELETEEX)
            {
                rest = " = MSG_DB_DELETEEX";
            }
            else if (message.Type == Message.MsgType.MSG_DB_ROW)
            {
                var count = (new Record(message.Data)).GetNumFields();
                rest = string.Format(" = MSG_DB_ROW({0} fields)", count);
            }
            else
            {
                rest = " = @@UNKNOWN!";
            }

            Log.WriteInfo(32768ul, "{0} slot({1}), id(0x{2:X4}), type(0x{3,8:X8}), size({4}){5}", prefix, message.ID & m_nMask, message.ID, message.Type, message.Size, rest);
            message.Reader.BaseStream.Seek(0, SeekOrigin.Begin);
        }
        private InstanceLogger instanceLogger = null;
        /// <summary>
        /// Created from Debug.Log and this instance on first use, then reused.
        /// </summary>
        InstanceLogger Log { get => instanceLogger = instanceLogger ?? new InstanceLogger(Debug.Log, this); }
    }
}
