/*
 * End-to-end tests over loopback TCP. A station MessageServer, with a DbServer in slot 1 and an
 * RpcServer in the RPC slot, and a viewer MessageServer both connect to one StationGateway, which
 * pipes the pair together. The viewer's RemoteTable and RpcClient requests reach the station,
 * where the DbServer enumerates PayloadDataset and the RpcServer passes commands to
 * TimesTenHandler when one is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace Proxy.Mono.MsgServer.Tests
{
    // A station and a viewer joined through the gateway stand-in, as a program joins them.
    public class JobTests
    {
        /// <summary>
        /// Bound for every awaited step; past it, WaitAsync throws TimeoutException, so a lost
        /// reply fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Soon = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The handlers are attached before Connect so that no outcome is missed. TrySetResult
        /// keeps only the first outcome, and RunContinuationsAsynchronously keeps the test's
        /// continuation off the thread that raised the event.
        /// </summary>
        private static Task<bool> ConnectAsync(MessageServer server, int port)
        {
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.ConnectSucceeded += (s, e) => connected.TrySetResult(true);
            server.ConnectFailed += (s, e) => connected.TrySetResult(false);
            server.Connect("test", port, "test", "127.0.0.1", Asf.ItemNameType.Address, null, null, null,
                Asf.MediumType.Tcp, Asf.MediumType.Tcp, 5000);
            return connected.Task.WaitAsync(Soon);
        }

        /// <summary>
        /// Each call makes its own gateway on a free port, so its first two connections are this
        /// station and this viewer. The order of acceptance doesn't matter, since the gateway pipes
        /// both ways. With no rpcDirectory, the station gets an empty one.
        /// </summary>
        private static async Task<(MessageServer station, MessageServer viewer)> PairAsync(RpcDirectory rpcDirectory = null)
        {
            var dbDirectory = new DbDirectory();
            dbDirectory.RegisterDataset("payload", (table, target) => new PayloadDataset(), PayloadDataset.Fields);
            var gateway = new StationGateway(0);
            var station = new MessageServer();
            station.RegisterRequestTarget(1, new DbServer(dbDirectory));
            station.RegisterRequestTarget((int)MessageEnum.DESTINATION_RPC, new RpcServer(rpcDirectory ?? new RpcDirectory()));
            var viewer = new MessageServer();
            Assert.Equal(new[] { true, true }, await Task.WhenAll(ConnectAsync(station, gateway.Port), ConnectAsync(viewer, gateway.Port)));
            return (station, viewer);
        }

        [Fact]
        public async Task ConnectSucceedsThroughTheGatewayAndFailsWhereNothingListens()
        {
            await PairAsync();
            // Binding port 0 and stopping again gives a port with no listener, so the connect is
            // refused and gives false.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.False(await ConnectAsync(new MessageServer(), deadPort));
        }

        [Fact]
        public async Task EnumerateAsyncListsSchemaFieldsAndFailsForUnknownDatasets()
        {
            var (_, viewer) = await PairAsync();
            var table = new RemoteTable(viewer);
            table.SetDataset("schema", "payload");
            RecordSet rows = await table.EnumerateAsync().WaitAsync(Soon);
            Assert.Equal(HRESULT.S_OK, table.Result);
            // Each row reads as name, type letter and key: data's key is PRX_TAG_PAYLOAD, 0x0100,
            // printed as 256, and size keeps its 7.
            Assert.Equal(new[] { "data b 256", "size i 7" }, rows.Select(row =>
            {
                row.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_NAME, out string name);
                row.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_TYPE, out uint type);
                row.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_KEY, out uint key);
                return $"{name} {(char)type} {key}";
            }));

            // An unknown database still completes, with no rows, and leaves its error code in
            // Result.
            table.SetDataset("nosuchdatabase", "payload");
            Assert.Empty(await table.EnumerateAsync().WaitAsync(Soon));
            Assert.Equal(unchecked((int)0x8A0F0101), table.Result);

            table.SetDataset("schema", "unregistered");
            Assert.Empty(await table.EnumerateAsync().WaitAsync(Soon));
            Assert.True(HRESULT.FAILED(table.Result));
        }

        [Fact]
        public async Task EnumerateWithCallbackHandsEveryRowToTheHandler()
        {
            var (_, viewer) = await PairAsync();
            var table = new RemoteTable(viewer);
            table.SetDataset("payload", "");
            var stream = new MemoryStream();
            // The handler receives each row's payload in turn, so the stream ends up holding all
            // 3000 bytes in order.
            await table.EnumerateWithCallbackAsync(new StreamDataHandler(stream)).WaitAsync(Soon);
            Assert.Equal(PayloadDataset.Payload, stream.ToArray());

            // A static field, so the value stays set for any later code in the same process; the
            // test expects a report for each of the three rows.
            TableCB.DB_NOTIFY_ROW_INTERVAL = 0;
            // The buffer holds a row and a half: row 1 fills 1000 bytes, row 2 adds only its first
            // 500, giving 1500, and row 3 adds nothing, so the totals are 1000, 1500 and 1500.
            byte[] buffer = new byte[1500];
            var handler = new GlobalDataHandler(ref buffer);
            var totals = new List<int>();
            handler.TableCBEvent += (s, e) => totals.Add(e.nbytestotal_);
            await table.EnumerateWithCallbackAsync(handler).WaitAsync(Soon);
            Assert.Equal(PayloadDataset.Payload.Take(1500), buffer);
            Assert.Equal(new[] { 1000, 1500, 1500 }, totals);
        }

        [Fact]
        public async Task RpcClientGetsTheHandlersResultOrNotImplWithoutHandler()
        {
            var rpcDirectory = new RpcDirectory();
            rpcDirectory.RegisterServer(MessageEnum.DESTINATION_RPC, new TimesTenHandler());
            var (_, viewer) = await PairAsync(rpcDirectory);
            // Function 7 comes back as 7 * 10 = 70.
            Assert.Equal(70, await new RpcClient(viewer, 7).InvokeAsync().WaitAsync(Soon));

            var (_, bareViewer) = await PairAsync();
            // Without a handler, the failure code arrives as the call's value.
            Assert.Equal(HRESULT.E_NOTIMPL, await new RpcClient(bareViewer, 7).InvokeAsync().WaitAsync(Soon));
        }

        [Fact]
        public async Task DisconnectReachesThePeerFailsItsNewCallsAndLetsBothConnectAgain()
        {
            var (station, viewer) = await PairAsync();
            var disconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            viewer.Disconnected += (s, e) => disconnected.TrySetResult(e.HResult);
            // Closing the station's side makes the gateway close the viewer's side, which the
            // viewer reports with a failing code.
            station.Disconnect();
            Assert.True(HRESULT.FAILED(await disconnected.Task.WaitAsync(Soon)));
            Assert.True(HRESULT.FAILED(await new RpcClient(viewer, 7).InvokeAsync().WaitAsync(Soon)));

            // A new gateway pairs both servers again after their first connection ended.
            var gateway = new StationGateway(0);
            Assert.Equal(new[] { true, true }, await Task.WhenAll(ConnectAsync(station, gateway.Port), ConnectAsync(viewer, gateway.Port)));
            // E_NOTIMPL shows a full round trip, since this station's RpcServer has no handler.
            Assert.Equal(HRESULT.E_NOTIMPL, await new RpcClient(viewer, 7).InvokeAsync().WaitAsync(Soon));
        }
    }

    // Three rows of 1000 payload bytes.
    public class PayloadDataset : IMsgSrvDataset
    {
        /// <summary>
        /// Byte i is i mod 251, so the rows start differently: row 1 begins with 1000 mod 251 =
        /// 247, and row 2 with 2000 mod 251 = 243.
        /// </summary>
        public static readonly byte[] Payload = Enumerable.Range(0, 3000).Select(i => (byte)(i % 251)).ToArray();
        public static readonly SchemaField[] Fields = { new SchemaField("data", 'b', (uint)PRX_TAG.PRX_TAG_PAYLOAD), new SchemaField("size", 'i', 7) };
        private int m_Row;

        /// <summary>
        /// The query is ignored, and every enumeration restarts before row 0.
        /// </summary>
        public int EnumStart(Record query) { m_Row = -1; return HRESULT.S_OK; }
        /// <summary>
        /// Gives S_OK for rows 0, 1 and 2, then S_FALSE, a non-failing code, from index 3 on.
        /// </summary>
        public int EnumNext() { return ++m_Row < 3 ? HRESULT.S_OK : HRESULT.S_FALSE; }
        /// <summary>
        /// One payload field with this row's 1000-byte slice, for example bytes 2000 to 2999 for
        /// row 2.
        /// </summary>
        public int GetCurrent(out Record record)
        {
            record = new Record();
            record.AddField((uint)PRX_TAG.PRX_TAG_PAYLOAD, Payload.Skip(m_Row * 1000).Take(1000).ToArray());
            return HRESULT.S_OK;
        }
        public int EnumEnd() { return HRESULT.S_OK; }
        /// <summary>
        /// Every write, lookup and notification request is refused with E_NOTIMPL, and the out
        /// records are null.
        /// </summary>
        public int SetRecord(uint dbFlags, Record record) { return HRESULT.E_NOTIMPL; }
        public int SetGetRecord(uint dbFlags, Record where, out Record record) { record = null; return HRESULT.E_NOTIMPL; }
        public int DeleteRecord(uint dbFlags, Record where) { return HRESULT.E_NOTIMPL; }
        public int GetRecord(Record where, out Record record) { record = null; return HRESULT.E_NOTIMPL; }
        public int EnableNotification(uint dbFlags, uint timeoutMs, Record notifySpec) { return HRESULT.E_NOTIMPL; }
    }

    public class TimesTenHandler : IMsgSrvRequestTarget
    {
        public int Request(Message m, IMsgSrvReplyTarget r)
        {
            // Replies with the function number times ten, under the request's ID, through the
            // given reply target.
            RpcServer.Reply((int)new RpcCommand(m).Function * 10, m.ID, r);
            return HRESULT.S_OK;
        }
    }
}
