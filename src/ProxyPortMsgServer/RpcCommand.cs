/*
 * Encodes and decodes RPC request payloads: a 16-byte header (version, minimum version, function,
 * format offset, data offset), a zero-terminated string of format codes, then the data area. The
 * function-code constructor builds an outgoing request with only the terminator and no data, which
 * GetBytes lays out; the Message constructor reads the header, the format bytes, and one parameter
 * per format code until the terminator.
 */
using Proxy.Mono.Transport.PrxNetClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Proxy.Mono.Transport.MsgServer {
    public class RpcCommand {  // Outgoing Request
        UInt16 version_;
        UInt16 minVersion_;
        UInt32 function_;
        UInt32 fmtOffset_;
        UInt32 dataOffset_;
        Byte[] fmt_;
        object[] params_;
        Byte[] data_;

        public RpcCommand(UInt32 aFunction) {
            version_    = 1;
            minVersion_ = 1;
            function_   = aFunction;

            fmtOffset_  = 16;

            dataOffset_ = 0;
            data_       = new byte[0];

            fmt_        = new byte[1];
            fmt_[0]     = 0; // nil - end marker
        }

        public RpcCommand(Message m) {
            version_    = m.Reader.ReadUInt16();
            minVersion_ = m.Reader.ReadUInt16();
            function_   = m.Reader.ReadUInt32();
            fmtOffset_  = m.Reader.ReadUInt32();
            dataOffset_ = m.Reader.ReadUInt32();

            // Format bytes span from the format offset to the data offset; e.g. offsets 16 and 20
            // give 4 bytes. Subtracting as long makes a data offset below the format offset
            // negative, which ReadBlock rejects.
            fmt_        = ReadBlock( m.Reader, (long) dataOffset_ - fmtOffset_ );
            // params_ is indexed by format position, so slots for reply-only codes and the
            // terminator stay null.
            params_     = new object[ fmt_.Length ]; // parsing stops at the terminal NULL...
            for ( int i = 0; ( i < fmt_.Length ) && ( fmt_[ i ] != 0 ); i++ ) {
                switch ( fmt_[ i ] ) {
                    case 0x01: // int
                        params_[ i ] = m.Reader.ReadInt32();
                        break;
                    case 0x04: // long
                        params_[ i ] = m.Reader.ReadInt64();
                        break;
                    case 0x02: { // UTF-8 string.  4B length + bytes
                            UInt32 s = m.Reader.ReadUInt32();
                            Byte[] x = ReadBlock( m.Reader, s );
                            params_[ i ] = Encoding.UTF8.GetString( x, 0, x.Length );
                        }
                        break;
                    case 0x83: { // #Record
                            // 2b 4b 4b 4b len, byte*
                            m.Reader.ReadUInt16();
                            m.Reader.ReadUInt32();
                            UInt32 recordStart = m.Reader.ReadUInt32();
                            UInt32 recordEnd   = m.Reader.ReadUInt32();
                            // After a discarded UInt16 and UInt32, the record bounds are
                            // inclusive: start 10 and end 19 read 10 bytes.
                            params_[ i ] = ReadBlock( m.Reader, (long) recordEnd - recordStart + 1 );
                        }
                        break;
                    case 0x41: // reply int, no parameter
                    case 0x42: // reply string, no parameter
                    case 0x44: // reply long, no parameter
                        break;
                    default:
                        // Unknown codes consume no bytes, so later parameters are read from the
                        // same position.
                        Debug.Log.WriteError("ERROR: RpcCommand got a format char (0x{0:X}) it couldn't handle!", fmt_[ i ]);
                        break;
                }
            }
        }

        // Reads a block whose length comes from the message, keeping it within the bytes that remain.
        private static byte[] ReadBlock( BinaryReader reader, long count ) {
            // Rejects negative lengths and lengths beyond the bytes left in the stream with
            // InvalidDataException.
            if ( ( count < 0 ) || ( count > reader.BaseStream.Length - reader.BaseStream.Position ) ) {
                throw new InvalidDataException( "RpcCommand block length out of range" );
            }
            return reader.ReadBytes( (int) count );
        }

        public byte[] GetBytes() {
            // Recomputed on each call from the format length; the default request gives 16 + 1 =
            // 17, so its total buffer is 17 bytes.
            dataOffset_ = (UInt32) fmt_.Length + fmtOffset_;

            byte[] ba = new byte[ data_.Length + dataOffset_ ];
            BinaryWriter bw = new BinaryWriter( new MemoryStream( ba ) );

            bw.Write( version_ );
            bw.Write( minVersion_ );
            bw.Write( function_ );
            bw.Write( fmtOffset_ );
            bw.Write( dataOffset_ );
            // The writer writes into ba itself, so the header fills the first 16 bytes before
            // format and data are copied after it.
            fmt_.CopyTo( ba, fmtOffset_ );
            data_.CopyTo( ba, dataOffset_ );

            return ba;
        }

        // Accessors
        public UInt32 Function {
            get { return function_; }
        }

        public byte[] Format { get { return fmt_; } }
    }
}
