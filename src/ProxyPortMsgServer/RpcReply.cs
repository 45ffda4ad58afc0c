/*
 * Encodes and decodes RPC reply payloads: an 8-byte header of result code and data offset, then
 * data. The result-code constructor builds a header-only reply that GetBytes emits as exactly 8
 * bytes; the Message constructor reads the header, then walks the matching request's format string
 * and decodes only reply codes.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Proxy.Mono.Transport.MsgServer {
    public class RpcReply {
        UInt32 result_;
        UInt32 dataOffset_;
        object[] params_;
        Byte[] data_;

        public RpcReply(int result) {
            // The cast keeps the bit pattern, so a negative failure HRESULT is stored unchanged as
            // an unsigned value.
            result_ = (UInt32) result;

            // Note: we aren't handling v2 yet...
            dataOffset_ = 8;

            data_ = new byte[0];
        }

        // Receive (after receive event...)
        public RpcReply(Message m, byte[] format) {
            result_     = m.Reader.ReadUInt32();
            dataOffset_ = m.Reader.ReadUInt32();

            params_ = new object[format.Length];

            // count less terminal NULL..
            for ( int i = 0; ( i < format.Length ) && ( format[i] != 0 ); i++ ) {
                switch ( format[i] ) {
                    case 0x41: // int
                        params_[i] = m.Reader.ReadInt32();
                        break;
                    case 0x44: // long
                        params_[i] = m.Reader.ReadInt64();
                        break;
                    case 0x42: { // UTF-8 string.  4B length + $val
                            UInt32 s  = m.Reader.ReadUInt32();
                            Byte[] x  = ReadBlock(m.Reader, s);
                            params_[i] = Encoding.UTF8.GetString( x, 0, x.Length );
                        }
                        break;
                    // These codes carry request arguments only, so they consume no reply bytes.
                    case 0x01: // request-only parameters, nothing in the reply
                    case 0x02:
                    case 0x04:
                    case 0x83:
                        break;
                    default:
                        // Unknown codes consume no bytes, so later values are read from the same
                        // position.
                        Debug.Log.WriteError("ERROR: RpcReply got a format char (0x{0:X}) it couldn't handle!", format[i]);
                        break;
                }
            }
        }

        // Reads a block whose length comes from the message, keeping it within the bytes that remain.
        private static byte[] ReadBlock(BinaryReader reader, long count) {
            // Rejects negative lengths and lengths beyond the remaining stream bytes with
            // InvalidDataException.
            if ( ( count < 0 ) || ( count > reader.BaseStream.Length - reader.BaseStream.Position ) ) {
                throw new InvalidDataException("RpcReply block length out of range");
            }
            return reader.ReadBytes((int) count);
        }

        public byte[] GetBytes() {
            byte[] ba = new byte[data_.Length + dataOffset_];
            BinaryWriter bw = new BinaryWriter(new MemoryStream(ba));

            bw.Write( result_ );
            bw.Write( dataOffset_ );
            data_.CopyTo( ba, dataOffset_ );

            return ba;
        }
    }
}
