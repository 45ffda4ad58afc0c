/*
 * Copies the payload field of each incoming record into a caller-supplied byte array, record after
 * record, and raises the base class progress event at most once per notify interval. The write
 * position and the base byte total advance together, so the room left is the array length minus
 * the total.
 */
using System;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxCom;
namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Global data handler
	/// </summary>
	public class GlobalDataHandler : TableCB
	{
		private byte[] data_;
		private int index_;	
		private int maxData_;

		public GlobalDataHandler(ref byte[] data)
		{
			data_ = data;
			index_ = 0;
			maxData_ = data.Length;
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
					// check size to prevent overflow 
					int len = Math.Min((int)Math.Min(uiLength, Int32.MaxValue), maxData_-m_nTotalBytes);
					
					// The copy is clamped to the room left: with a 100-byte array already holding
					// 90 bytes, a 30-byte payload copies 10, and once the array is full zero bytes
					// are copied.
					Array.Copy(pRecord.Data, nValueOffset, data_, index_, len);

					index_ += len;
					m_nTotalBytes += len;
					break;
				}
			}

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
