/*
 * Runs table requests against a remote dataset through a MessageServer and turns the reply
 * messages into a status and rows. A caller names the dataset with SetDataset, then an enumerate
 * method stores the filter record and row sink in fields and calls ExecRequest. ExecRequest
 * obtains a message ID, sends the leading packages and the request, then awaits an auto-reset
 * event. Reply stores arriving rows and sets that event on a response, a pipe close or an unknown
 * message type. Request, record, sink and result all live in shared fields, so one request must
 * finish before the next begins.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    public class RemoteTable : IMsgSrvReplyTarget
    {
        /// <summary>
        /// Slot combined with every request code in SendMessage to build the message command.
        /// </summary>
        private const uint AMSGS_SLOT_REQUEST = 0x00000001;

        private const uint MSPX_REQ_ENUM = 0x00010000;
        /// <summary>
        /// Package codes sent with message ID 0 ahead of the request itself, carrying the flags or
        /// the dataset name.
        /// </summary>
        private const uint MSPX_PKG_DATASET = 0x00010001;
        private const uint MSPX_PKG_OPTIONS = 0x00010002;
        private const uint MSPX_REQ_UPDATE = 0x00010003;
        private const uint MSPX_REQ_INSERT = 0x00010004;
        private const uint MSPX_REQ_DELETE = 0x00010005;
        private const uint MSPX_REQ_UPDATEBATCH = 0x00010006;
        private const uint MSPX_REQ_COUNT = 0x00010007;
        private const uint MSPX_REQ_EXECUTE = 0x00010008;
        private const uint MSPX_REQ_STORED_PROC = 0x00010009;

        /// <summary>
        /// Message types that Reply tells apart; only the row type leaves the pending request
        /// waiting.
        /// </summary>
        private const uint MSG_SRV_REQRESPONSE = 0x00008000;
        private const uint MSG_SRV_CLOSEPIPE = 0x00008001;
        private const uint MSG_SRV_REQENUM = 0x00018000;

        /// <summary>
        /// Stored in m_Result by Reply when the pipe closes or an unknown message type arrives.
        /// </summary>
        private const int E_UNEXPECTED_MESSAGE = unchecked((int)0x8A0F0210);
        private const int E_CONNECTION_DROPPED = unchecked((int)0x8A0F0212);

        private object m_ReplyTarget;
        private MessageServer m_MessageServer;
        private string m_Database;
        private string m_Table;
        private string m_Dataset;
        /// <summary>
        /// Reset at the start of each request and set by a send failure or by a terminating reply,
        /// which releases WaitAsync.
        /// </summary>
        private Nito.AsyncEx.AsyncAutoResetEvent m_hDone;
        private uint m_Request;
        /// <summary>
        /// Holds the failure from obtaining an ID or sending, the server's response result, or one
        /// of the local error codes, and is exposed through Result.
        /// </summary>
        private int m_Result;
        private uint m_Flags;
        private Record m_Record;
        /// <summary>
        /// Created on first use in Reply for rows arriving during requests other than enumerate or
        /// stored procedure; each such row overwrites its data, so only the last one remains.
        /// </summary>
        private Record m_RecordOut;
        private RecordSet m_CurrentRecordSet;
        private TableCB m_TableCB;
        private InstanceLogger instanceLogger;

        public RemoteTable(MessageServer messageServer)
        {
            m_MessageServer = messageServer;
            m_hDone = new Nito.AsyncEx.AsyncAutoResetEvent(false);
            m_Record = new Record();
            m_Result = 0;
        }

        public object ReplyTarget => m_ReplyTarget;

        /// <summary>
        /// Joins the names with a backslash, for example "Sales" and "Orders" give "Sales\Orders",
        /// while an empty table gives just "Sales"; a null table throws on Length.
        /// </summary>
        public void SetDataset(string database, string table)
        {
            m_Database = database;
            m_Table = table;
            m_Dataset = database;
            if (table.Length > 0)
            {
                m_Dataset += "\\";
                m_Dataset += table;
            }
        }

        public int Result => m_Result;

        /// <summary>
        /// Callback is cleared so Reply adds each row to the fresh record set. The status of
        /// ExecRequest is not returned here, so read Result after the call.
        /// </summary>
        public async Task<RecordSet> EnumerateAsync(Record record = null)
        {
            m_Record = new Record(record);
            m_CurrentRecordSet = new RecordSet();
            m_TableCB = null;
            await ExecRequest(MSPX_REQ_ENUM);
            RecordSet rt = m_CurrentRecordSet;
            m_CurrentRecordSet = null;
            return rt;
        }

        /// <summary>
        /// With the record set null, Reply hands every row to the callback's OnRow, and the method
        /// returns null.
        /// </summary>
        public async Task<RecordSet> EnumerateWithCallbackAsync(TableCB callback, Record record = null)
        {
            m_Record = new Record(record);
            m_CurrentRecordSet = null;
            m_TableCB = callback;
            await ExecRequest(MSPX_REQ_ENUM);
            RecordSet rt = m_CurrentRecordSet;
            m_CurrentRecordSet = null;
            return rt;
        }

        /// <summary>
        /// Waits only when sending succeeded; WaitAsync returns 0, so on that path the server's
        /// outcome must be read from m_Result.
        /// </summary>
        private async Task<int> ExecRequest(uint request)
        {
            int result = await ExecRequestAsync(request);
            if (HRESULT.FAILED(result)) { return result; }
            result = await WaitAsync();
            return result;
        }

        private async Task<int> ExecRequestAsync(uint request)
        {
            m_Request = request;

            // Clears a signal left by an earlier request so the coming wait does not return at
            // once.
            m_hDone.Reset();

            (m_Result, uint nID) = await m_MessageServer.RequestMessageIDAsync(this);

            // Sets the event on failure so nothing waiting on it hangs.
            if (HRESULT.FAILED(m_Result))
            {
                m_hDone.Set();
                return m_Result;
            }

            m_Result = await IssueRequest(nID);

            if (HRESULT.FAILED(m_Result))
            {
                m_hDone.Set();
                return m_Result;
            }

            return 0;
        }

        /// <summary>
        /// Sends the packages in a fixed order: options with m_Flags as four bytes in machine byte
        /// order, then the dataset name in UTF-8, then the request with nID and the record data.
        /// Each step runs only if the previous one succeeded. For example, UPDATE sends all three
        /// messages, while ENUM sends just the dataset and the request.
        /// </summary>
        private async Task<int> IssueRequest(uint nID)
        {
            int resCode = 0;
            switch (m_Request)
            {
                case MSPX_REQ_UPDATE:
                case MSPX_REQ_UPDATEBATCH:
                    resCode = await SendMessage(0, MSPX_PKG_OPTIONS, BitConverter.GetBytes(m_Flags));
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(0, MSPX_PKG_DATASET,
                        System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    }
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(nID, m_Request, m_Record.Data);
                    }
                    break;
                case MSPX_REQ_INSERT:
                case MSPX_REQ_DELETE:
                case MSPX_REQ_EXECUTE:
                    // resCode starts at 0, which counts as success, so INSERT and DELETE skip the
                    // options and go straight to the dataset.
                    if (m_Request == MSPX_REQ_EXECUTE)
                    {
                        resCode = await SendMessage(0, MSPX_PKG_OPTIONS, BitConverter.GetBytes(m_Flags));
                    }
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(0, MSPX_PKG_DATASET,
                        System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    }
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(nID, m_Request, m_Record.Data);
                    }
                    break;
                case MSPX_REQ_COUNT:
                    resCode = await SendMessage(0, MSPX_PKG_OPTIONS, BitConverter.GetBytes(m_Flags));
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(0, MSPX_PKG_DATASET,
                        System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    }
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(nID, m_Request, m_Record.Data);
                    }
                    break;
                case MSPX_REQ_ENUM:
                case MSPX_REQ_STORED_PROC:
                    resCode = await SendMessage(0, MSPX_PKG_DATASET,
                        System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    if (HRESULT.SUCCEEDED(resCode))
                    {
                        resCode = await SendMessage(nID, m_Request, m_Record.Data);
                    }
                    break;
                default:
                    // Sets m_Result as well, and ExecRequestAsync then sets the event and returns
                    // this error.
                    resCode = m_Result = HRESULT.E_INVALIDARG;
                    break;
            }
            Log.WriteInfo(0x00010000, "RemoteTable({0})::IssueRequest nRequest=0x{1:X} nID={2} (0x{3}) {4}",
                m_Dataset, m_Request, nID, nID,
                HRESULT.FAILED(resCode) ? "FAILED" : "SUCCESS");
            return resCode;
        }

        private async Task<int> SendMessage(uint nID, uint nRequest, byte[] pData)
        {
            // Only the final request message carries the reserved ID; package messages pass 0.
            Message sendMessage = new Message(nID, Message.MakeSlotCommand(AMSGS_SLOT_REQUEST, nRequest), pData);
            return await m_MessageServer.RequestAsync(sendMessage);
        }

        /// <summary>
        /// Always yields 0; the real outcome is in m_Result.
        /// </summary>
        private async Task<int> WaitAsync()
        {
            await m_hDone.WaitAsync();
            return 0;
        }

        /// <summary>
        /// Always returns 0. Row messages never set the event; only a response, a pipe close or an
        /// unknown type ends the wait.
        /// </summary>
        public int Reply(Message pMessage)
        {
            switch (pMessage.Type)
            {
                case MSG_SRV_REQRESPONSE:
                    m_Result = pMessage.Result;
                    Log.WriteInfo(0x00010000, "RemoteTable({0})::Reply nRequest=0x{1:X} received result 0x{2:X}", m_Dataset, m_Request, m_Result);
                    m_hDone.Set();
                    break;
                case MSG_SRV_CLOSEPIPE:
                    Log.WriteError(0x00010000, "RemoteTable({0})::Reply nRequest=0x{1:X} received unexpected disconnect", m_Dataset, m_Request);
                    m_Result = E_CONNECTION_DROPPED;
                    m_hDone.Set();
                    break;
                case MSG_SRV_REQENUM:
                    Log.WriteInfo(0x00010000, "RemoteTable({0})::Reply nRequest=0x{1:X} received a row", m_Dataset, m_Request);
                    // Rows go to the callback if there is one, otherwise to the record set, and
                    // are dropped when neither is present.
                    if (m_Request == MSPX_REQ_ENUM || m_Request == MSPX_REQ_STORED_PROC)
                    {
                        if (m_TableCB != null)
                        {
                            m_TableCB.OnRow(new Record(pMessage.Data));
                        }
                        else if (!(m_CurrentRecordSet is null))
                        {
                            m_CurrentRecordSet.Add(new Record(pMessage.Data));
                        }
                    }
                    else
                    {
                        // For other requests the row is kept as the single output record.
                        if (m_RecordOut is null)
                            m_RecordOut = new Record();
                        m_RecordOut.SetRecordData(pMessage.Data);
                    }
                    break;
                default:
                    Log.WriteError(0x00010000, "RemoteTable({0})::Reply nRequest=0x{1:X} received unexpected message type {2}", m_Dataset, m_Request, pMessage.Type);
                    m_Result = E_UNEXPECTED_MESSAGE;
                    m_hDone.Set();
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Builds the logger on first access and reuses it afterwards.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger is null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
    }
}
