// Stand-in for the maker's Proxy.Mono.Utility.PrxLog library, which can't be had: named loggers
// and per-instance loggers. Warnings and errors go to standard error, info and debug to Trace.
using System;
using System.Diagnostics;

namespace Proxy.Mono.Utility.PrxLog
{
    public static class Messages
    {
        public const ulong RpcClient = 0x00020000;
        public const ulong RpcServer = 0x00040000;
    }

    public static class Debug
    {
        public const ulong PRXD_DEBUGGER = 0x00000001;
    }

    public class Logger
    {
        private readonly string m_Name;

        public Logger(string name)
        {
            m_Name = name;
        }

        public void WriteInfo(ulong mask, string format, params object[] args) { Write(false, null, format, args); }

        public void WriteError(string format, params object[] args) { Write(true, null, format, args); }

        internal void Write(bool toError, object owner, string format, object[] args)
        {
            string text = string.Format("{0} {1}{2}", m_Name, owner == null ? "" : owner.GetType().Name + ": ",
                args.Length == 0 ? format : string.Format(format, args));
            if (toError)
                Console.Error.WriteLine(text);
            else
                Trace.WriteLine(text);
        }
    }

    public class InstanceLogger
    {
        private readonly Logger m_Logger;
        private readonly object m_Owner;

        public InstanceLogger(Logger logger, object owner)
        {
            m_Logger = logger;
            m_Owner = owner;
        }

        public void WriteDebug(string format, params object[] args) { m_Logger.Write(false, m_Owner, format, args); }
        public void WriteDebug(ulong mask, string format, params object[] args) { WriteDebug(format, args); }
        public void WriteInfo(string format, params object[] args) { m_Logger.Write(false, m_Owner, format, args); }
        public void WriteInfo(ulong mask, string format, params object[] args) { WriteInfo(format, args); }
        public void WriteWarning(ulong mask, string format, params object[] args) { m_Logger.Write(true, m_Owner, format, args); }
        public void WriteError(string format, params object[] args) { m_Logger.Write(true, m_Owner, format, args); }
        public void WriteError(ulong mask, string format, params object[] args) { WriteError(format, args); }
        public void WriteException(ulong mask, Exception e) { WriteError(mask, "{0}", e); }
    }
}
