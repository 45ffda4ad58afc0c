/*
 * Defines the progress event arguments and the abstract base that record handlers extend: a
 * handler's OnRow updates the shared row and byte counters and calls FireTableCBEvent, which sends
 * the latest field length together with the running byte total.
 */
using System;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxCom;
namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Event arguments for table callback notifications
	/// </summary>
	public class TableCBEventArgs : EventArgs
	{
		public int nbytes_;
		public int nbytestotal_;

		public TableCBEventArgs(int nbytes, int totalbytes)
		{
			nbytes_ = nbytes;
			nbytestotal_ = totalbytes;
		}
	}

	/// <summary>
	/// Abstract class for handling table callbacks
	/// </summary>
	public abstract class TableCB
	{
		public event EventHandler<TableCBEventArgs> TableCBEvent;
		protected int m_nRows;
		protected int m_nTotalBytes;

		/// <summary>
		/// Starts at 0, so the first row a handler sees triggers a notification.
		/// </summary>
		protected long m_dwLastNotify;
		protected int m_hrLastResult;

		public TableCB()
		{
			m_nRows = 0;
			m_nTotalBytes = 0;
			m_dwLastNotify = 0;
			m_hrLastResult = 0;
		}

		public abstract void OnRow(Record pRecord);
		/// <summary>
		/// Compared against differences of DateTime ticks, which are 100 nanoseconds each, so 500
		/// means 50 microseconds.
		/// </summary>
		public static int DB_NOTIFY_ROW_INTERVAL = 500;

		protected void FireTableCBEvent(int nbytes) 
		{
			if (TableCBEvent != null) {
				TableCBEvent(this, new TableCBEventArgs(nbytes, m_nTotalBytes));
			}
		}

		private InstanceLogger instanceLogger;
		protected InstanceLogger Log
		{ get
			{ return (instanceLogger = instanceLogger ?? new InstanceLogger(Debug.Log, this)); }
		}
	}
}
