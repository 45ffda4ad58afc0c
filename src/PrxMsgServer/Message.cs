/*
 * Represents one framed message, with an ID, a 32-bit type and a byte payload, and moves it to and
 * from a stream in one of two header layouts. ReadMessage reads a V1 header of 8 bytes or a V2
 * header of 16 bytes. It then reads a payload whose length is the header's total size minus the
 * header size, and returns null at end of stream or on a size that cannot hold the header.
 * Serialize builds the same layouts for Write and WriteAsync. The low 16 bits of the type are the
 * operation code and the high 16 bits the target slot.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    public class Message
    {
        // Members
        public bool m_bUseV2Header;
        /// <summary>
        /// This is only set from a received V2 header; Serialize always writes 2 in its place.
        /// </summary>
        private UInt32 m_nVersion;
        /// <summary>
        /// Both layouts put only 16 bits of the ID on the wire, so higher bits do not survive a
        /// write and read.
        /// </summary>
        private UInt32 m_nID;
        private UInt32 m_nType;
        /// <summary>
        /// A null payload counts as empty: Size reports 0 and Serialize writes the header alone.
        /// </summary>
        private byte[] m_pData;
        /// <summary>
        /// These are created on first use over the payload held at that moment.
        /// </summary>
        private BinaryReader m_Reader;
        private MemoryStream m_Stream;

        // Serialize
        public Message()
        {
            m_nID = 0;
            m_nType = 0;
            m_pData = null;
        }

        public Message(UInt32 rMsgID, UInt32 rMsgType, byte[] rMsgData)
        {
            m_nID = rMsgID;
            SetMessage(rMsgType, rMsgData);
        }

        public Message(UInt32 rMsgID, UInt32 rMsgType)
            : this(rMsgID, rMsgType, null)
        {
        }

        public async static Task<Message> ReadMessage(Stream stream, bool useV2Header)
        {
            Message msg = new Message();
            msg.m_bUseV2Header = useV2Header;
            byte[] buffer;
            UInt32 msgSize;
            UInt32 headerSize;

            // The caller chooses the layout; nothing in the bytes is checked to tell V1 from V2.
            if (!useV2Header)
            {
                // Version 1 padded to minimize differential between versions.
                // V1HEADER
                // USHORT size; //< total size
                // USHORT id;
                // UINT type;
                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;
                // The size counts the whole message, header included. A V1 size of 20 means 20 - 8
                // = 12 payload bytes.
                msgSize = BitConverter.ToUInt16(buffer, 0);     // includes V1 size field

                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;
                msg.m_nID = BitConverter.ToUInt16(buffer, 0);

                buffer = await ReadSizeInBytesAsync(stream, 4);
                if (buffer == null)
                    return null;
                msg.m_nType = BitConverter.ToUInt32(buffer, 0);

                headerSize = 8;
            }
            else
            {
                // Version 2
                // V2HEADER
                // USHORT version;
                // USHORT unused;
                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;
                msg.m_nVersion = BitConverter.ToUInt16(buffer, 0);

                // This unused field is read only to move past it in the stream.
                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;

                buffer = await ReadSizeInBytesAsync(stream, 4);
                if (buffer == null)
                    return null;
                // V2 uses a 32-bit total size where V1 uses 16 bits, so larger payloads are
                // possible.
                msgSize = BitConverter.ToUInt32(buffer, 0);     // includes V2 version field

                // V2CONTEXT
                // USHORT id;
                // USHORT unused;
                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;
                msg.m_nID = BitConverter.ToUInt16(buffer, 0);

                buffer = await ReadSizeInBytesAsync(stream, 2);
                if (buffer == null)
                    return null;

                // V2TYPE
                // UINT type;
                buffer = await ReadSizeInBytesAsync(stream, 4);
                if (buffer == null)
                    return null;
                msg.m_nType = BitConverter.ToUInt32(buffer, 0);

                headerSize = 16;
            }

            // Totals smaller than the header would wrap around in the unsigned subtraction, and
            // payloads over int.MaxValue cannot fit in one array. For example, a V2 total of 16
            // gives an empty payload, while a total of 10 returns null.
            if (msgSize < headerSize || msgSize - headerSize > int.MaxValue)
                return null;

            // A payload length of zero gives an empty array here, not null.
            buffer = await ReadPayloadAsync(stream, (int)(msgSize - headerSize));
            if (buffer == null)
                return null;
            msg.m_pData = buffer;

            return msg;
        }

        private static async Task<byte[]> ReadPayloadAsync(Stream stream, int sizeInBytes)
        {
            const int chunkSize = 81920;
            // Payloads up to 81920 bytes are read into a single array allocated at full size in
            // advance.
            if (sizeInBytes <= chunkSize)
                return await ReadSizeInBytesAsync(stream, sizeInBytes);

            // Grow the payload only as data actually arrives.
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] chunk = new byte[chunkSize];
                int remaining = sizeInBytes;
                while (remaining > 0)
                {
                    // Each read asks for no more than what is still missing, so bytes belonging to
                    // the next message stay in the stream.
                    int bytesRead = await stream.ReadAsync(chunk, 0, Math.Min(chunk.Length, remaining));
                    // If the stream ends partway through, the data received so far is dropped and
                    // the whole message reads as null.
                    if (bytesRead == 0)
                    {
                        Debug.Log.WriteInfo(0x8000UL, "ReadSizeInBytesAsync Got EOS.");
                        return null;
                    }
                    ms.Write(chunk, 0, bytesRead);
                    remaining -= bytesRead;
                }
                return ms.ToArray();
            }
        }

        public static async Task<byte[]> ReadSizeInBytesAsync(Stream stream, int sizeInBytes)
        {
            byte[] buffer = new byte[sizeInBytes];
            int bytesReadSoFar = 0;
            // ReadAsync can return fewer bytes than asked, so reading repeats until the buffer is
            // full.
            while (bytesReadSoFar < sizeInBytes)
            {
                int bytesRead = await stream.ReadAsync(buffer, bytesReadSoFar, sizeInBytes-bytesReadSoFar);
                // A read of zero bytes means end of stream. The partly filled buffer is replaced
                // by null, so callers see no message rather than a short one.
                if (bytesRead == 0)
                {
                    Debug.Log.WriteInfo(0x8000UL, "ReadSizeInBytesAsync Got EOS.");
                    buffer = null;
                    break;
                }
                bytesReadSoFar+=bytesRead;
            }

            return buffer;
        }
        public void Write(BinaryWriter sw, bool useV2Header)
        {
            // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the frame
            // goes out exactly as Serialize built it.
            sw.Write(Serialize(useV2Header));
            sw.Flush();
        }

        public async Task WriteAsync(Stream stream, bool useV2Header)
        {
            byte[] buffer = Serialize(useV2Header);
            await stream.WriteAsync(buffer, 0, buffer.Length);
            await stream.FlushAsync();
        }

        private byte[] Serialize(bool useV2Header)
        {
            // Serializing also records the chosen layout on the message.
            m_bUseV2Header = useV2Header;
            // The size covers the header as well. A 10-byte payload gives 26 in V2 and 18 in V1.
            UInt32 messageSize = useV2Header ? Size + 16 : Size + 8;
            using (MemoryStream ms = new MemoryStream((int)messageSize))
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                if (useV2Header)
                {
                    bw.Write((UInt16)2);        // version
                    bw.Write((UInt16)0);        // unused
                    bw.Write(messageSize);      // includes V2 version field
                    bw.Write((UInt16)m_nID);
                    bw.Write((UInt16)0);        // unused
                    bw.Write(m_nType);
                }
                else
                {
                    // The V1 total is cast to 16 bits, so only its low 16 bits are written.
                    bw.Write((UInt16)messageSize);     // includes V1 size field
                    bw.Write((UInt16)m_nID);
                    bw.Write(m_nType);
                }

                if(m_pData != null)
                    bw.Write(m_pData);
                return ms.ToArray();
            }
        }

        // Accessors
        public UInt32 ID { get { return m_nID; } set { m_nID = value; } }
        public UInt32 Type { get { return m_nType; } }
        /// <summary>
        /// For a type of 0x00030002, OpCode is 2 and TargetSlot is 3.
        /// </summary>
        public UInt32 OpCode { get { return m_nType & 0xFFFF; } }
        /// <summary>
        /// Bit 15 of the type marks a result message.
        /// </summary>
        public Boolean IsResult { get { return (m_nType & 0x8000) > 0; } }
        /// <summary>
        /// This reads the first four payload bytes as an Int32, seeking to the start before the
        /// read. It seeks back to the start afterwards, so the next Reader call begins at offset 0.
        /// </summary>
        public Int32 Result { get { Stream.Seek(0, System.IO.SeekOrigin.Begin); Int32 result = Reader.ReadInt32(); Stream.Seek(0, System.IO.SeekOrigin.Begin); return result; } }
        public UInt32 TargetSlot { get { return m_nType >> 16; } }
        public UInt32 Size { get { return m_pData == null ? 0 : (UInt32)m_pData.Length; } }
        public byte[] Data { get { return m_pData; } }
        public MemoryStream Stream
        {
            get
            {
                // An empty array is swapped in so the stream always has a buffer; after this, Data
                // returns that empty array instead of null.
                if (m_pData == null)
                    m_pData = new byte[0];
                if (m_Stream == null)
                    m_Stream = new MemoryStream(m_pData);
                return m_Stream;
            }
        }

        public BinaryReader Reader
        {
            get
            {
                if (m_Reader == null)
                    m_Reader = new BinaryReader(Stream);
                return m_Reader;
            }
        }

        // Operations
        public void SetMessage(UInt32 rMsgType, byte[] rMsgData)
        {
            m_nType = rMsgType;
            // The caller's array is copied, so later changes to it do not affect the message. A
            // null array and an empty array both leave the payload null.
            int messageSize = rMsgData == null ? 0 : rMsgData.Length;
            m_pData = null;
            if (messageSize > 0)
            {
                m_pData = new byte[messageSize];
                Array.Copy(rMsgData, m_pData, messageSize);
            }
        }

        /// <summary>
        /// The slot goes in the high 16 bits and the command is masked to its low 16 bits. For
        /// example, slot 3 with command 0x12345 gives 0x00032345.
        /// </summary>
        public static UInt32 MakeSlotCommand(UInt32 servSlot, UInt32 cmdId)
        {
            return (servSlot << 16) | (cmdId & 0xFFFF);
        }

        // Message types; a type's high word is the slot of the request target that it is for.
        public static class MsgType
        {
            public const UInt32 MSG_RESULT = (UInt32)MessageType.MSG_RESULTCODE;
            public const UInt32 MSG_ERR_DISCONNECT = 0x00008001;
            public const UInt32 MSG_RPC_CMD_INVOKE = 0x00000002;     // slot of the RpcServer
            public const UInt32 MSG_DB_QUERY = (UInt32)MessageType.MSG_DB_QUERY;
            public const UInt32 MSG_DB_QUERYEX = (UInt32)MessageType.MSG_DB_QUERYEX;
            public const UInt32 MSG_DB_DATASET = (UInt32)MessageType.MSG_DB_DATASET;
            public const UInt32 MSG_DB_FLAGS = (UInt32)MessageType.MSG_DB_FLAGS;
            public const UInt32 MSG_DB_SET = (UInt32)MessageType.MSG_DB_SET;
            public const UInt32 MSG_DB_SET_GET = (UInt32)MessageType.MSG_DB_SET_GET;
            public const UInt32 MSG_DB_GET = (UInt32)MessageType.MSG_DB_GET;
            public const UInt32 MSG_DB_DELETE = (UInt32)MessageType.MSG_DB_DELETE;
            public const UInt32 MSG_DB_DELETEEX = (UInt32)MessageType.MSG_DB_DELETEEX;
            public const UInt32 MSG_DB_NOTIFICATION = (UInt32)MessageType.MSG_DB_NOTIFICATION;
            public const UInt32 MSG_DB_ROW = (UInt32)MessageType.MSG_DB_RECORD;
        }
    }

    /// <summary>
    /// Short aliases for three of the MsgType values.
    /// </summary>
    public static class MessageEnum
    {
        public const UInt32 RESULT = Message.MsgType.MSG_RESULT;
        public const UInt32 DISCONNECT = Message.MsgType.MSG_ERR_DISCONNECT;
        public const UInt32 DESTINATION_RPC = Message.MsgType.MSG_RPC_CMD_INVOKE;
    }

}
