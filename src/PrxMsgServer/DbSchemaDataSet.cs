/*
 * Serves registered field lists as a dataset, one record per field with its name, type, key and
 * maximum size. SchemaField describes one column. SchemaDataset finds the list for its table name
 * in a DbDirectory, so Init must run before EnumStart. Callers run EnumStart, then EnumNext until
 * it stops returning S_OK, and read GetCurrent after each S_OK. Only enumeration is supported;
 * every other operation returns E_NOTIMPL.
 */
using System;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    public struct SchemaField
    {
        public string name;
        public char type;
        public UInt32 key;
        public UInt32 maxSize;

        public SchemaField(string n, char t, UInt32 k)
        {
            name = n;
            type = t;
            key = k;
            // This constructor always starts maxSize at zero; set the field afterwards when a
            // limit applies.
            maxSize = 0;
        }
    }

    public class SchemaDataset : IMsgSrvDataset
    {
        private DbDirectory m_DbDirectory;
        private string m_table;
        private SchemaField[] m_fields;
        private int m_current;
        private IMsgSrvReplyTarget m_replyTarget;


        /// <summary>
        /// DbDirectory registers these fields under "schema", so asking for table "schema" lists
        /// these four entries.
        /// </summary>
        public static SchemaField[] Schema = new SchemaField[]
        {
            new SchemaField("name",         's', (UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_NAME),
            new SchemaField("type",         'c', (UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_TYPE),
            new SchemaField("key",          'i', (UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_KEY),
            new SchemaField("maxsize",      'i', (UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_MAXSIZE)
        };


        public SchemaDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
        }

        public void Init(DbDirectory dbDirectory)
        {
            m_DbDirectory = dbDirectory;
        }

        #region IMsgSrvDataset

        public int EnumStart(Record where)
        {
            // An unknown table fails here, and m_fields keeps its earlier value.
            if (!m_DbDirectory.m_Schemas.ContainsKey(m_table))
                return PrxCom.HRESULT.E_DBDATASET;
            m_fields = m_DbDirectory.m_Schemas[m_table];
            // This starts one before the first entry, so the first EnumNext moves to index 0. With
            // three fields, EnumNext returns S_OK for indexes 0, 1 and 2, and S_FALSE when it
            // reaches 3.
            m_current = -1;
            return PrxCom.HRESULT.S_OK;
        }

        public int EnumNext()
        {
            return ((++m_current) >= m_fields.Length) ? PrxCom.HRESULT.S_FALSE : PrxCom.HRESULT.S_OK;
        }

        /// <summary>
        /// Reads the entry at the index set by the last EnumNext, so it is only valid after that
        /// call returned S_OK.
        /// </summary>
        public int GetCurrent(out Record record)
        {
            record = new Record();
            record.AddField((UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_NAME, m_fields[m_current].name);
            // The type character is sent as its integer character code, not as text.
            record.AddField((UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_TYPE, (int)m_fields[m_current].type);
            record.AddField((UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_KEY, m_fields[m_current].key);
            record.AddField((UInt32)PrxCom.FieldType.FIELD_SCHEMA_FIELD_MAXSIZE, m_fields[m_current].maxSize);
            return PrxCom.HRESULT.S_OK;
        }

        public int EnumEnd()
        {
            return PrxCom.HRESULT.S_OK;
        }

        public int SetRecord(UInt32 dbFlags, Record record)
        {
            return PrxCom.HRESULT.E_NOTIMPL;
        }

        public int SetGetRecord(UInt32 dbFlags, Record where, out Record record)
        {
            record = null;
            return PrxCom.HRESULT.E_NOTIMPL;
        }

        public int DeleteRecord(UInt32 dbFlags, Record where)
        {
            return PrxCom.HRESULT.E_NOTIMPL;
        }

        public int GetRecord(Record where, out Record record)
        {
            record = null;
            return PrxCom.HRESULT.E_NOTIMPL;
        }

        public int EnableNotification(uint dbFlags, UInt32 timeoutMs, Record notifySpec)
        {
            return PrxCom.HRESULT.E_NOTIMPL;
        }

        #endregion

    }
}
