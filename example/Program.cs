/*
 * Runs a local demo in which two message servers, station and viewer, connect through one gateway.
 * Station serves a "files" dataset that streams a file in rows of payload fields, and an RPC
 * handler. Viewer prints the dataset's schema and then reads every file named on the command line.
 * It then fills a 32-byte buffer from the first file, calls RPC function 7, and disconnects. Main
 * finishes once station raises its Disconnected event.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Example
{
    // Serves the file that the table names as rows of PRX_TAG_PAYLOAD fields.
    public class FileDataset : IMsgSrvDataset
    {
        /// <summary>
        /// Each EnumNext reads at most this many bytes, so only the last row of a file can be
        /// shorter.
        /// </summary>
        private const int RowSize = 4096;
        private string m_Path;
        /// <summary>
        /// Opened by EnumStart, read by EnumNext and disposed by EnumEnd, so EnumStart must succeed
        /// before the other two are called.
        /// </summary>
        private FileStream m_File;
        private byte[] m_Row;

        public FileDataset(string path) { m_Path = path; }

        public int EnumStart(Record query)
        {
            // A missing file returns E_FAIL before anything is opened, which leaves m_File null.
            if (!File.Exists(m_Path))
                return HRESULT.E_FAIL;
            m_File = File.OpenRead(m_Path);
            return HRESULT.S_OK;
        }

        public int EnumNext()
        {
            // A fresh array each call keeps earlier rows separate; the resize trims it to the
            // bytes actually read. A 10000-byte file yields rows of 4096, 4096 and 1808, then a
            // read of 0 returns S_FALSE to end the enumeration.
            m_Row = new byte[RowSize];
            int read = m_File.Read(m_Row, 0, RowSize);
            Array.Resize(ref m_Row, read);
            return read > 0 ? HRESULT.S_OK : HRESULT.S_FALSE;
        }

        public int GetCurrent(out Record record)
        {
            record = new Record();
            // Uses the same tag as the "payload" field registered in Main's schema.
            record.AddField((uint)PRX_TAG.PRX_TAG_PAYLOAD, m_Row);
            return HRESULT.S_OK;
        }

        public int EnumEnd()
        {
            m_File.Dispose();
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Writes, lookups and notifications are not supported; only enumeration works.
        /// </summary>
        public int SetRecord(uint dbFlags, Record record) { return HRESULT.E_NOTIMPL; }
        public int SetGetRecord(uint dbFlags, Record where, out Record record) { record = null; return HRESULT.E_NOTIMPL; }
        public int DeleteRecord(uint dbFlags, Record where) { return HRESULT.E_NOTIMPL; }
        public int GetRecord(Record where, out Record record) { record = null; return HRESULT.E_NOTIMPL; }
        public int EnableNotification(uint dbFlags, uint timeoutMs, Record notifySpec) { return HRESULT.E_NOTIMPL; }
    }

    // Answers each call with ten times its function number.
    public class TimesTenHandler : IMsgSrvRequestTarget
    {
        public int Request(Message m, IMsgSrvReplyTarget r)
        {
            // A call with function 7 is answered with 70.
            RpcServer.Reply((int)new RpcCommand(m).Function * 10, m.ID, r);
            return HRESULT.S_OK;
        }
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no file arguments, exits with code 2 before any connection is made.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE [FILE...]");
                return 2;
            }
            using var gateway = new StationGateway(0);

            var dbDirectory = new DbDirectory();
            // The factory builds a FileDataset from its table argument, so the table name is used
            // as a file path.
            dbDirectory.RegisterDataset("files", (table, target) => new FileDataset(table),
                new[] { new SchemaField("payload", 'b', (uint)PRX_TAG.PRX_TAG_PAYLOAD) });
            var rpcDirectory = new RpcDirectory();
            rpcDirectory.RegisterServer(MessageEnum.DESTINATION_RPC, new TimesTenHandler());

            var station = new MessageServer();
            station.RegisterRequestTarget(1, new DbServer(dbDirectory));
            station.RegisterRequestTarget((int)MessageEnum.DESTINATION_RPC, new RpcServer(rpcDirectory));
            var viewer = new MessageServer();
            // Both connections start at once; the await throws if either raises ConnectFailed.
            await Task.WhenAll(ConnectAsync(station, gateway.Port), ConnectAsync(viewer, gateway.Port));

            var schema = new RemoteTable(viewer);
            schema.SetDataset("schema", "files");
            // Prints each schema field's name, its type code as a character and its key in hex.
            foreach (Record field in await schema.EnumerateAsync())
            {
                field.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_NAME, out string name);
                field.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_TYPE, out uint type);
                field.GetField((uint)FieldType.FIELD_SCHEMA_FIELD_KEY, out uint key);
                Console.WriteLine("schema of files: field {0}, type '{1}', key 0x{2:X}", name, (char)type, key);
            }

            foreach (string file in args)
            {
                var table = new RemoteTable(viewer);
                table.SetDataset("files", file);
                var content = new MemoryStream();
                await table.EnumerateWithCallbackAsync(new StreamDataHandler(content));
                // A file that does not exist fails here, through the E_FAIL from EnumStart.
                if (HRESULT.FAILED(table.Result))
                    Console.WriteLine("{0}: failed, result 0x{1:X8}", file, table.Result);
                else
                    Console.WriteLine("{0}: {1} bytes\n{2}", file, content.Length, Encoding.UTF8.GetString(content.ToArray()));
            }

            byte[] buffer = new byte[32];
            var first = new RemoteTable(viewer);
            first.SetDataset("files", args[0]);
            // The buffer is passed by ref, and its length is read after the enumeration rather
            // than taken as 32.
            await first.EnumerateWithCallbackAsync(new GlobalDataHandler(ref buffer));
            Console.WriteLine("a {0}-byte buffer holds: {1}", buffer.Length, BitConverter.ToString(buffer));

            var rpc = new RpcClient(viewer, 7);
            Console.WriteLine("rpc function 7 returned {0}", await rpc.InvokeAsync());

            var stationDisconnected = new TaskCompletionSource();
            // The handler is attached before viewer disconnects, so the station's event cannot be
            // missed.
            station.Disconnected += (s, e) => stationDisconnected.TrySetResult();
            viewer.Disconnect();
            await stationDisconnected.Task;
            Console.WriteLine("viewer and station disconnected");
            return 0;
        }

        /// <summary>
        /// Turns the event-based Connect into a Task. Both handlers are attached before Connect is
        /// called, and the TrySet calls let only the first event decide the outcome.
        /// </summary>
        private static Task ConnectAsync(MessageServer server, int port)
        {
            var connected = new TaskCompletionSource();
            server.ConnectSucceeded += (s, e) => connected.TrySetResult();
            server.ConnectFailed += (s, e) => connected.TrySetException(e.Exception);
            server.Connect("example", port, "example", "127.0.0.1", Asf.ItemNameType.Address, null, null, null,
                Asf.MediumType.Tcp, Asf.MediumType.Tcp, 5000);
            return connected.Task;
        }
    }
}
