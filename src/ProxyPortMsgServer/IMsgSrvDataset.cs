/*
 * Declares a factory that builds a dataset from a session string and reply target, and the dataset
 * contract: start/next/current/end enumeration plus record set, get, delete and notification calls
 * returning int status.
 */
using Proxy.Mono.Utility.PrxCom;
using System;

namespace Proxy.Mono.Transport.MsgServer {
    public delegate IMsgSrvDataset DatasetFactory(string session, IMsgSrvReplyTarget target);

    public interface IMsgSrvDataset
    {
        int EnumStart(Record query);
        int EnumNext();
        int GetCurrent(out Record r);
        int EnumEnd();

        int SetRecord(UInt32 ClientHandle, Record r);
        int SetGetRecord(UInt32 ClientHandle, Record r1, out Record r2);
        int DeleteRecord(UInt32 ClientHandle, Record r);
        int GetRecord(Record q, out Record r);
        int EnableNotification(UInt32 ClientHandle, UInt32 ClientEvent, Record r);
    }
}
