// Stand-in for the maker's Proxy.Mono.Utility.PrxCom library, which can't be had:
// result codes, tag-length-value records, message type numbers, the critical section
// and the task helpers, with only the members that the message server calls.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Proxy.Mono.Utility.PrxCom
{
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        public const int E_IPC_TIMEOUT = unchecked((int)0x8A100001);
        public const int E_IPC_FAILED = unchecked((int)0x8A100002);
        public const int E_DBDATASET = unchecked((int)0x8A100003);
        public const int E_INVALIDMSG = unchecked((int)0x8A100004);
        public const int E_NETSESSION_PEER_DISCONNECT = unchecked((int)0x8A100005);

        public static bool FAILED(int hr) { return hr < 0; }
        public static bool SUCCEEDED(int hr) { return hr >= 0; }
    }

    public enum PRX_TAG : uint
    {
        PRX_TAG_PAYLOAD = 0x0100
    }

    public enum FieldType : uint
    {
        FIELD_SCHEMA_FIELD_NAME = 0x0001,
        FIELD_SCHEMA_FIELD_TYPE = 0x0002,
        FIELD_SCHEMA_FIELD_KEY = 0x0003,
        FIELD_SCHEMA_FIELD_MAXSIZE = 0x0004,
        FIELD_TIMEOUT = 0x0010,
        FIELD_NOTIFYMSG = 0x0011
    }

    public enum DbFlags : uint
    {
        DB_NOTIFY = 0x0001
    }

    // A type's high word is the slot of the request target: slot 1 is the DbServer.
    public enum MessageType : uint
    {
        MSG_RESULTCODE = 0x00008000,
        MSG_DB_QUERY = 0x00010000,
        MSG_DB_DATASET = 0x00010001,
        MSG_DB_FLAGS = 0x00010002,
        MSG_DB_SET = 0x00010003,
        MSG_DB_DELETE = 0x00010005,
        MSG_DB_QUERYEX = 0x0001000A,
        MSG_DB_SET_GET = 0x0001000B,
        MSG_DB_GET = 0x0001000C,
        MSG_DB_DELETEEX = 0x0001000D,
        MSG_DB_NOTIFICATION = 0x0001000E,
        MSG_DB_RECORD = 0x00018000
    }

    // Fields of 4-byte tag, 4-byte length and the value; integers little-endian, strings UTF-8.
    public class Record
    {
        private byte[] m_Data;

        public Record() : this((byte[])null) { }

        public Record(byte[] data) { SetRecordData(data); }

        public Record(Record record) : this(record?.Data) { }

        public byte[] Data { get { return m_Data; } }

        public void SetRecordData(byte[] data)
        {
            m_Data = data == null ? new byte[0] : (byte[])data.Clone();
        }

        public void AddField(uint tag, string value) { AddField(tag, Encoding.UTF8.GetBytes(value)); }

        public void AddField(uint tag, int value) { AddField(tag, (uint)value); }

        public void AddField(uint tag, uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            AddField(tag, bytes);
        }

        public void AddField(uint tag, byte[] value)
        {
            byte[] data = new byte[m_Data.Length + 8 + value.Length];
            m_Data.CopyTo(data, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(m_Data.Length), tag);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(m_Data.Length + 4), (uint)value.Length);
            value.CopyTo(data, m_Data.Length + 8);
            m_Data = data;
        }

        public bool NextField(ref int offset, out uint tag, out int valueOffset, out uint length)
        {
            tag = 0;
            valueOffset = offset + 8;
            length = 0;
            if (offset < 0 || offset > m_Data.Length - 8)
                return false;
            tag = BinaryPrimitives.ReadUInt32LittleEndian(m_Data.AsSpan(offset));
            length = BinaryPrimitives.ReadUInt32LittleEndian(m_Data.AsSpan(offset + 4));
            if (length > m_Data.Length - valueOffset)
                return false;
            offset = valueOffset + (int)length;
            return true;
        }

        public bool GetField(uint tag, out uint value)
        {
            value = 0;
            int valueOffset;
            uint length;
            if (!FindField(tag, out valueOffset, out length) || length < 4)
                return false;
            value = BinaryPrimitives.ReadUInt32LittleEndian(m_Data.AsSpan(valueOffset));
            return true;
        }

        public bool GetField(uint tag, out string value)
        {
            value = null;
            int valueOffset;
            uint length;
            if (!FindField(tag, out valueOffset, out length))
                return false;
            value = Encoding.UTF8.GetString(m_Data, valueOffset, (int)length);
            return true;
        }

        public int GetNumFields()
        {
            int count = 0, offset = 0, valueOffset;
            uint tag, length;
            while (NextField(ref offset, out tag, out valueOffset, out length))
                count++;
            return count;
        }

        private bool FindField(uint tag, out int valueOffset, out uint length)
        {
            int offset = 0;
            uint fieldTag;
            while (NextField(ref offset, out fieldTag, out valueOffset, out length))
            {
                if (fieldTag == tag)
                    return true;
            }
            return false;
        }
    }

    public class RecordSet : List<Record>
    {
    }

    // `lock (section)` and Lock(action) take the same monitor.
    public class PrxCriticalSection
    {
        public int threadId;

        public void Lock(Action action)
        {
            lock (this)
            {
                action();
            }
        }
    }

    public class SimpleLock
    {
        private readonly PrxCriticalSection m_Section;
        private bool m_Held;

        public SimpleLock(ref PrxCriticalSection section, bool lockNow)
        {
            m_Section = section;
            if (lockNow)
                Lock();
        }

        public void Lock()
        {
            Monitor.Enter(m_Section);
            m_Held = true;
        }

        public void Unlock()
        {
            if (!m_Held)
                return;
            m_Held = false;
            Monitor.Exit(m_Section);
        }
    }

    public static class TaskExtensions
    {
        // True where the task finished before the timeout.
        public static async Task<bool> TimeoutAfterDontTrow(this Task task, TimeSpan timeout)
        {
            return await Task.WhenAny(task, Task.Delay(timeout)) == task;
        }

        // Clears a pending signal: a wait that is already cancelled takes the signal if there is one.
        public static void Reset(this AsyncAutoResetEvent autoResetEvent)
        {
            autoResetEvent.WaitAsync(new CancellationToken(true));
        }
    }
}
