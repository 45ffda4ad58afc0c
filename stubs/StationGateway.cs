// Plain stand-in for the station gateway, the server that joins a viewer to a station: it listens
// on a loopback port, pairs successive connections two by two and pipes their bytes both ways;
// when one side closes, it closes the other.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class StationGateway : IDisposable
    {
        private readonly TcpListener m_Listener;

        // Port 0 takes any free port; Port tells which.
        public StationGateway(int port)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient first = await m_Listener.AcceptTcpClientAsync();
                    TcpClient second = await m_Listener.AcceptTcpClientAsync();
                    _ = PipeAsync(first, second);
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private static async Task PipeAsync(TcpClient first, TcpClient second)
        {
            using (first)
            using (second)
            {
                await Task.WhenAny(CopyAsync(first, second), CopyAsync(second, first));
            }
        }

        private static async Task CopyAsync(TcpClient from, TcpClient to)
        {
            try
            {
                await from.GetStream().CopyToAsync(to.GetStream());
            }
            catch (Exception)
            {
                // either side closed
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }
    }
}
