/*
 * Holds the "MsgServer" logger that the instance loggers and the Message stream reads write to.
 */
using Proxy.Mono.Utility;

namespace Proxy
{
    static class Debug
    {
        public static PrxLog.Logger Log = new PrxLog.Logger("MsgServer");
    }
}
