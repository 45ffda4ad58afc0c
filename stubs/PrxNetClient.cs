// Stand-in for the maker's Proxy.Mono.Transport.PrxNetClient library (the network session layer),
// which can't be had: a ClientApplication over one plain TCP connection, with the members that
// MessageServer uses. Its medium start raises MediumStart, then BeginReading; it has no rights,
// joints or medium stop of its own, so it raises neither RequestStop nor those events.
using System;
using System.IO;
using System.IO.Pipelines;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public static class Debug
    {
        public static Logger Log = new Logger("PrxNetClient");
    }

    public static class Asf
    {
        public enum ItemNameType { Address }
        public enum MediumType { Tcp }
    }

    public static class NetSessionMgrDef
    {
        public enum ProgressState { Connecting = 1 }
    }

    public class ConnectionInfo
    {
        public string Station { get; set; }
        public string Protocol { get; set; }
        public string Application { get; set; }
    }

    public class ConnectedEventArgs : EventArgs
    {
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(int hr) { HResult = hr; }
        public int HResult { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
    }

    public class ConnectionProgressEventArgs : EventArgs
    {
        public ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState progress) { Progress = progress; }
        public NetSessionMgrDef.ProgressState Progress { get; }
    }

    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
    }

    public class WireProtocolRestrictRights : EventArgs
    {
        public uint RightsMask { get; set; }
    }

    public class ClientApplication
    {
        private TcpClient m_Client;
        private volatile bool m_Closed;

        public event EventHandler<ErrorEventArgs> ConnectFailed;
        public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;
        public event EventHandler MediumStart;
        public event EventHandler RequestStart;
        public event EventHandler BeginReading;
        public event EventHandler RequestStop;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolRestrictRights> RestrictRights;

        public ClientApplication(bool isServer, object owner, bool autoStart, bool autoStop, Guid? appSpecificProcessId)
        {
        }

        public bool AllowUntrustedCertificate { get; set; }
        public string ProgramName { get; set; }
        public string NetworkName { get; set; }
        public string EnduserClientAddr { get; set; }
        public ushort[] OverriddenInteroperabilityIds { get; set; }
        public bool DidAutoStart { get { return false; } }
        public int OutgoingMediumRequestedVersion { get { return 1; } }
        public Stream OutgoingStream { get; private set; }
        public Stream IncomingStream { get; private set; }
        public ConnectionInfo CurrentConnection { get; private set; }

        // Dials systemAddr on port stationAddr; the outcome comes as ConnectSucceeded or ConnectFailed.
        public void Connect(string moniker, int stationAddr, string p_name, string systemAddr, string unused,
            Asf.ItemNameType itemnametype, string messageServer, string username, string password,
            Asf.MediumType throughPeerMedium, Asf.MediumType throughProviderMedium, int timeout)
        {
            Task.Run(async () =>
            {
                ConnectionProgress?.Invoke(this, new ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState.Connecting));
                m_Client = new TcpClient();
                try
                {
                    using (var cts = new CancellationTokenSource(timeout))
                        await m_Client.ConnectAsync(systemAddr, stationAddr, cts.Token);
                }
                catch (Exception e)
                {
                    m_Client.Dispose();
                    ConnectFailed?.Invoke(this, new ErrorEventArgs(e));
                    return;
                }
                NetworkStream stream = m_Client.GetStream();
                var incoming = new Pipe();
                OutgoingStream = stream;
                IncomingStream = incoming.Reader.AsStream();
                CurrentConnection = new ConnectionInfo { Station = systemAddr + ":" + stationAddr, Protocol = "tcp", Application = p_name };
                _ = Task.Run(() => PumpIncomingAsync(stream, incoming.Writer));
                ConnectSucceeded?.Invoke(this, new ConnectedEventArgs());
            });
        }

        // Reads the connection on a task of its own, so that the peer's close is reported outside the reader's loop.
        private async Task PumpIncomingAsync(NetworkStream stream, PipeWriter writer)
        {
            try
            {
                await stream.CopyToAsync(writer);
            }
            catch (Exception e)
            {
                Debug.Log.WriteInfo(0, "connection ended: {0}", e.Message);
            }
            await writer.CompleteAsync();
            // MessageServer's handler waits for its read loop to end: it gets a thread of its own, not a pool thread.
            if (!m_Closed)
                _ = Task.Factory.StartNew(() => Disconnected?.Invoke(this, new DisconnectedEventArgs(HRESULT.E_NETSESSION_PEER_DISCONNECT)), TaskCreationOptions.LongRunning);
        }

        public bool RequestStartIncoming()
        {
            RequestStart?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void SendMediumStartSequence()
        {
            MediumStart?.Invoke(this, EventArgs.Empty);
            BeginReading?.Invoke(this, EventArgs.Empty);
        }

        public void ResetOutgoingStream()
        {
        }

        public void SendMediumStopSequence()
        {
        }

        public void Close(bool unused)
        {
            m_Closed = true;
            m_Client?.Dispose();
        }
    }
}
