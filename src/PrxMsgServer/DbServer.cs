/*
 * Handles database request messages for one connection by turning each into calls on a dataset
 * from a DbDirectory. State carries over between requests. MSG_DB_DATASET chooses the database and
 * table, and MSG_DB_FLAGS sets the flags used by later set, get-after-set, delete and notification
 * requests, so both must come before the requests that depend on them. Each data request builds a
 * fresh dataset, runs one operation on it, and sends any records back as MSG_DB_RECORD replies.
 * When the request ID is nonzero, a MSG_RESULTCODE reply carrying the outcome is sent last.
 */
using System;
using System.Text;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    public class DbServer : IMsgSrvRequestTarget
    {
        #region Members

        /// <summary>
        /// These codes travel in the MSG_RESULTCODE reply; unchecked lets values with the top bit
        /// set be stored in an int.
        /// </summary>
        private const int E_UNHANDLED_REQUEST = unchecked((int)0x8A0F0204);
        private const int E_NO_DATASET = unchecked((int)0x8A0F0101);

        private DbDirectory m_DbDirectory;

        /// <summary>
        /// Only MSG_DB_DATASET sets these, and they stay in force for every later request on this
        /// instance; before that they are null.
        /// </summary>
        private string m_sDataset;
        private string m_sDatabase;
        private string m_sTable;
        /// <summary>
        /// This stays zero until a MSG_DB_FLAGS request sets it.
        /// </summary>
        private UInt32 m_nFlags;

        #endregion

        #region Serialize

        public DbServer(DbDirectory dbDirectory)
        {
            m_DbDirectory = dbDirectory;
        }

        #endregion

        #region IMsgSrvRequestTarget

        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            int result;
            IMsgSrvDataset ds = null;
            Record record = null;
            Record newRecord = null;

            UInt32 requestId = request.ID;
            // Each case that runs an operation overwrites this. The MSG_DB_DATASET, MSG_DB_FLAGS
            // and unknown-type paths leave it as it is, so their result reply carries this code.
            int opResultCode = E_UNHANDLED_REQUEST;

            switch (request.Type)
            {
                case (UInt32)PrxCom.MessageType.MSG_DB_DATASET:
                    {
                        // An empty payload keeps the database and table chosen earlier.
                        if (request.Size > 0)
                        {
                            m_sDataset = System.Text.Encoding.UTF8.GetString(request.Data, 0, request.Data.Length);
                            // The first segment is the database, and the remaining segments are
                            // joined again with backslashes to form the table. For example,
                            // "db\a\b" gives database "db" and table "a\b". A name with no
                            // backslash gives an empty table.
                            string[] split = m_sDataset.Split('\\');
                            m_sDatabase = split[0];
                            m_sTable = "";
                            if (split.Length > 1)
                            {
                                for (int n = 1; n < split.Length; n++)
                                {
                                    if (n > 1)
                                        m_sTable += "\\";
                                    m_sTable += split[n];
                                }
                            }
                        }
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_DATASET database({0}) table({1})", m_sDatabase, m_sTable);
                        break;
                    }

                // Only QUERYEX reads a filter record from the payload; for plain QUERY, record is
                // still null when it is passed to EnumStart.
                case (UInt32)PrxCom.MessageType.MSG_DB_QUERY:
                case (UInt32)PrxCom.MessageType.MSG_DB_QUERYEX:
                    {
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_QUERY, database({0}) table({1})", m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                            opResultCode = E_NO_DATASET;
                        else
                        {
                            if (request.Type == (UInt32)PrxCom.MessageType.MSG_DB_QUERYEX)
                            {
                                record = new Record(request.Data);
                                Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_QUERYEX, param length({0})", record.Data.Length);
                            }

                            result = ds.EnumStart(record);
                            if (HRESULT.FAILED(result))
                                opResultCode = result;
                            else
                            {
                                // The loop ends on any result other than S_OK, such as the S_FALSE
                                // a dataset returns once it runs out of records.
                                while (ds.EnumNext() == HRESULT.S_OK)
                                {
                                    result = ds.GetCurrent(out record);
                                    // A record that fails or is null is skipped without sending
                                    // anything, and enumeration goes on.
                                    if(HRESULT.SUCCEEDED(result) && record != null)
                                    {
                                        result = replyTarget.Reply(new Message(requestId, (UInt32)PrxCom.MessageType.MSG_DB_RECORD, record.Data));
                                        // A failed send stops further records from being sent, but
                                        // the result code below is still S_OK once enumeration has
                                        // started.
                                        if(HRESULT.FAILED(result))
                                            break;
                                    }
                                }
                                // EnumEnd runs whether the loop finished or stopped early, and its
                                // return value is ignored.
                                ds.EnumEnd();
                                opResultCode = PrxCom.HRESULT.S_OK;
                            }
                        }
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_FLAGS:
                    {
                        // This reads the first four payload bytes as a little-endian UInt32
                        // through the message's shared reader.
                        m_nFlags = request.Reader.ReadUInt32();
                        Log.WriteInfo("Request() MSG_DB_FLAGS, flags({0:X})", m_nFlags);
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_SET:
                    {
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_SET, database({0}) table({1})", m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                            opResultCode = E_NO_DATASET;
                        else
                        {
                            record = new Record(request.Data);
                            result = ds.SetRecord(m_nFlags, record);
                            // Success codes other than S_OK, such as S_FALSE, are reported to the
                            // caller as plain S_OK.
                            opResultCode = HRESULT.FAILED(result) ? result : PrxCom.HRESULT.S_OK;
                        }
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_SET_GET:
                    {
                        Log.WriteInfo("Request() MSG_DB_SET_GET, database({0}) table({1})", m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                            opResultCode = E_NO_DATASET;
                        else
                        {
                            record = new Record(request.Data);
                            result = ds.SetGetRecord(m_nFlags, record, out newRecord);
                            if (HRESULT.FAILED(result))
                                opResultCode = result;
                            else
                            {
                                // If the dataset returns no record, the reply goes out with an
                                // empty payload.
                                result = replyTarget.Reply(new Message(requestId, (UInt32)PrxCom.MessageType.MSG_DB_RECORD, newRecord?.Data));
                                opResultCode = HRESULT.FAILED(result) ? result : PrxCom.HRESULT.S_OK;
                            }
                        }
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_DELETE:
                case (UInt32)PrxCom.MessageType.MSG_DB_DELETEEX:
                    {
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_DELETE(flags {0:X}), database({1}) table({2})", m_nFlags, m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                            opResultCode = E_NO_DATASET;
                        else
                        {
                            record = new Record(request.Data);
                            result = ds.DeleteRecord(m_nFlags, record);
                            opResultCode = HRESULT.FAILED(result) ? result : PrxCom.HRESULT.S_OK;
                        }
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_GET:
                    {
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_GET, database({0}) table({1})", m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                            opResultCode = E_NO_DATASET;
                        else
                        {
                            record = new Record(request.Data);
                            // The incoming record acts as the lookup key, and the record found
                            // comes back in newRecord.
                            result = ds.GetRecord(record, out newRecord);
                            if (HRESULT.FAILED(result))
                                opResultCode = result;
                            else
                            {
                                result = replyTarget.Reply(new Message(requestId, (UInt32)PrxCom.MessageType.MSG_DB_RECORD, newRecord.Data));
                                opResultCode = HRESULT.FAILED(result) ? result : PrxCom.HRESULT.S_OK;
                            }
                        }
                        break;
                    }

                case (UInt32)PrxCom.MessageType.MSG_DB_NOTIFICATION:
                    {
                        Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() MSG_DB_NOTIFICATION, database({0}) table({1})", m_sDatabase, m_sTable);
                        ds = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                        if (ds == null)
                        {
                            opResultCode = E_NO_DATASET;
                        }
                        else
                        {
                            record = new Record(request.Data);
                            UInt32 timeout;
                            string notifyMsg;
                            // Both fields must be present. notifyMsg is only checked for presence,
                            // and the whole request record goes on to the dataset.
                            if (record.GetField((UInt32)PrxCom.FieldType.FIELD_TIMEOUT, out timeout) &&
                                record.GetField((UInt32)PrxCom.FieldType.FIELD_NOTIFYMSG, out notifyMsg))
                            {
                                // Only the bits that the stored flags share with DB_NOTIFY reach
                                // the dataset.
                                result = ds.EnableNotification((UInt32)PrxCom.DbFlags.DB_NOTIFY & m_nFlags, timeout, record);
                                opResultCode = HRESULT.FAILED(result) ? result : PrxCom.HRESULT.S_OK;
                            }
                            else
                                opResultCode = PrxCom.HRESULT.E_INVALIDMSG;
                        }
                        break;
                    }

                default:
                    {
                        Log.WriteError(PrxLog.Debug.PRXD_DEBUGGER, "Request() unknown message type({0})", request.Type);
                        break;
                    }
            }

            // A zero ID means the sender wants no result reply. Any MSG_DB_RECORD replies sent
            // above have already gone out.
            if (requestId != 0)
            {
                if (HRESULT.SUCCEEDED(opResultCode))
                    Log.WriteInfo(PrxLog.Debug.PRXD_DEBUGGER, "Request() succeeded, result code({0:X})", opResultCode);
                else
                    Log.WriteError(PrxLog.Debug.PRXD_DEBUGGER, "Request() failed, result code({0:X})", opResultCode);

                // The code goes out as four bytes in BitConverter's byte order, which is the
                // platform's own.
                Message reply = new Message(requestId, (UInt32)PrxCom.MessageType.MSG_RESULTCODE, BitConverter.GetBytes(opResultCode));
                // The return value of this final reply is not checked.
                replyTarget.Reply(reply);
            }

            // The operation's outcome is reported only through the reply; the caller always gets
            // S_OK.
            return PrxCom.HRESULT.S_OK;
        }

        #endregion

        #region Debugger Support

        private PrxLog.InstanceLogger instanceLogger;
        private PrxLog.InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new PrxLog.InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }
        #endregion
    }
}
