/*
 * Writes the payload field of each incoming record to a stream and reports progress through the
 * base class event, throttled by the same notify interval.
 */
using System;
using Proxy.Mono.Utility.PrxCom;
using System.IO;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Stream data handler
	/// </summary>
	public class StreamDataHandler : TableCB
	{

		private Stream stream_;
		private int index_;	

		public StreamDataHandler(Stream stream)
		{
			stream_ = stream;
			index_ = 0;
		}

		/// <summary>
		/// OnRow
		/// </summary>
		/// <param name="pRecord"></param>
		public override void OnRow(Record pRecord)
		{
			UInt32 uiLength = 0;
			UInt32 uiTag = 0;
			int nOffset = 0;
			int nValueOffset;
			long dwNow;

			while (pRecord.NextField(ref nOffset, out uiTag, out nValueOffset, out uiLength))
			{
				if (uiTag == (UInt32)PRX_TAG.PRX_TAG_PAYLOAD)
				{
					// A failed write is logged and swallowed; the counters advance only after a
					// write succeeds, and the field loop stops either way.
					try{
						stream_.Write(pRecord.Data, nValueOffset, (int)uiLength);
						index_ += (int)uiLength;
						m_nTotalBytes += (int)uiLength;
					}
					catch(Exception exception){
						Log.WriteError("StreamDataHandler.OnRow caught exception {0}", exception);
					}
					break;
				}
			}

			// The row number is logged before it is incremented, so the first record is reported
			// as record 0.
			Log.WriteInfo(65536UL, "StreamDataHandler.OnRow record {0} contains {1} bytes", m_nRows, uiLength);

			m_nRows++;

			dwNow = DateTime.Now.Ticks;

			if (dwNow - m_dwLastNotify >= DB_NOTIFY_ROW_INTERVAL)
			{
				m_dwLastNotify = dwNow;
				FireTableCBEvent((int)uiLength);
			}
		}
	}
}
