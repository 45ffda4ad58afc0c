/*
 * Unit tests that drive the message server's parts directly, with no connection. They cover a
 * message written and read back, the DbServer's answers to requests its schema dataset cannot
 * serve, the RpcServer's answer to a non-zero command number, and the bounds checks in RpcCommand
 * and RpcReply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Xunit;

namespace Proxy.Mono.MsgServer.Tests
{
    public class ErrorPathTests
    {
        /// <summary>
        /// Keeps every reply in arrival order and reports S_OK, so a test can count the answers and
        /// read their Result.
        /// </summary>
        private class Replies : IMsgSrvReplyTarget
        {
            public readonly List<Message> Sent = new List<Message>();
            public int Reply(Message r) { Sent.Add(r); return HRESULT.S_OK; }
            public object ReplyTarget => null;
        }

        /// <summary>
        /// Each case writes and reads with the same header flag.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MessageReadsBackAsWrittenAndACutStreamReadsAsNull(bool useV2Header)
        {
            var stream = new MemoryStream();
            await new Message(5, Message.MsgType.MSG_DB_SET, new byte[] { 1, 2, 3 }).WriteAsync(stream, useV2Header);
            stream.Position = 0;
            Message read = await Message.ReadMessage(stream, useV2Header);
            Assert.Equal(5u, read.ID);
            Assert.Equal(Message.MsgType.MSG_DB_SET, read.Type);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);
            // [..^1] drops the last byte, so the message is one byte short, and ReadMessage must
            // give null rather than a partial message or an exception.
            Assert.Null(await Message.ReadMessage(new MemoryStream(stream.ToArray()[..^1]), useV2Header));
        }

        [Fact]
        public void DbServerRefusesWhatTheSchemaDatasetCannotDoAndAnswersNoRequestIdZero()
        {
            var server = new DbServer(new DbDirectory());
            var replies = new Replies();
            // Selecting the schema dataset and then a set, both with request ID 0, must bring no
            // reply at all.
            server.Request(new Message(0, Message.MsgType.MSG_DB_DATASET, Encoding.UTF8.GetBytes("schema\\schema")), replies);
            server.Request(new Message(0, Message.MsgType.MSG_DB_SET), replies);
            Assert.Empty(replies.Sent);

            // With ID 3, each of these four operations gets exactly one MSG_RESULT carrying
            // E_NOTIMPL.
            foreach (uint type in new[] { Message.MsgType.MSG_DB_SET, Message.MsgType.MSG_DB_GET, Message.MsgType.MSG_DB_DELETE, Message.MsgType.MSG_DB_SET_GET })
                server.Request(new Message(3, type), replies);
            // A notification sent as a request is refused as a bad message, E_INVALIDMSG, not as
            // unimplemented.
            server.Request(new Message(4, Message.MsgType.MSG_DB_NOTIFICATION), replies);
            Assert.All(replies.Sent, m => Assert.Equal(Message.MsgType.MSG_RESULT, m.Type));
            Assert.Equal(new[] { HRESULT.E_NOTIMPL, HRESULT.E_NOTIMPL, HRESULT.E_NOTIMPL, HRESULT.E_NOTIMPL, HRESULT.E_INVALIDMSG },
                replies.Sent.Select(m => m.Result));
        }

        [Fact]
        public void RpcServerAnswersANonZeroOpcodeWithNotImpl()
        {
            // A handler is registered, so the E_NOTIMPL below comes from command number 1 in the
            // slot and not from a missing handler.
            var rpcDirectory = new RpcDirectory();
            rpcDirectory.RegisterServer(MessageEnum.DESTINATION_RPC, new TimesTenHandler());
            var replies = new Replies();
            new RpcServer(rpcDirectory).Request(new Message(2, Message.MakeSlotCommand(MessageEnum.DESTINATION_RPC, 1), new RpcCommand(7).GetBytes()), replies);
            Assert.Equal(HRESULT.E_NOTIMPL, Assert.Single(replies.Sent).Result);
        }

        [Fact]
        public void RpcCommandAndReplyRejectABlockPastTheMessageEnd()
        {
            byte[] command = new RpcCommand(7).GetBytes();
            // 1000 points far past the serialised command, so the constructor must throw instead
            // of reading beyond the end.
            BitConverter.GetBytes(1000u).CopyTo(command, 12);      // data offset
            Assert.Throws<InvalidDataException>(() => new RpcCommand(new Message(1, Message.MakeSlotCommand(MessageEnum.DESTINATION_RPC, 0), command)));

            byte[] reply = { 0, 0, 0, 0, 8, 0, 0, 0, 255, 0, 0, 0 };  // result, data offset, a 255-byte string that isn't there
            // The 12-byte message ends right after the length field, so the string block would run
            // past its end.
            Assert.Throws<InvalidDataException>(() => new RpcReply(new Message(1, MessageEnum.RESULT, reply), new byte[] { 0x42, 0 }));
        }
    }
}
