using System.IO;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	// Socket helper classes

	/// <summary>
	///TCP client message data collector.
	/// </summary>
	internal class LineReader
	{
		private byte[] m_Data = null;
		private int m_offset = 0;
		private bool m_lineAvailable = false;
		private int m_dataLen = 0;

		public LineReader(byte[] data,int offset,int dataLen)
		{
			m_Data = data;
			m_dataLen = dataLen;
			m_offset = offset;
		}

		public int Position
		{
			get{ return m_offset;}
		}
		/// <summary>
		/// Gets 1 text line.
		/// </summary>
		/// <returns></returns>
		public byte[] ReadLineBytes()
		{
			// Cleared first so that a null result, or a line cut off without CRLF, reports no line
			// end.
			m_lineAvailable = false;

			if(m_offset >= m_dataLen){
				return null;
			}

			System.IO.MemoryStream retVal = new System.IO.MemoryStream();
			byte lastByte = 0;
			byte data = m_Data[m_offset++];
			while(m_offset <= m_dataLen){
				retVal.WriteByte(data);

				// LF
				if(lastByte == (byte)'\r' && data == (byte)'\n'){
					// Remove CRLF
					retVal.SetLength(retVal.Length - 2);
					// Trimming Capacity makes GetBuffer return exactly the line bytes. For
					// example, "AB\r\n" yields a 2-byte array.
					retVal.Capacity = (int)retVal.Length;
					m_lineAvailable = true;
					
					// Empty line, we just return non-null value                    
					if(retVal.Capacity == 0){                                        
						// An empty array, not null, so an empty line can be told apart from having
						// no data left.
						return new byte[0];
					}
					// Return line.
					else{												
						return retVal.GetBuffer();
					}
				}	
							
				// Last data byte reached
				if(m_offset >= m_dataLen){
					break;
				}

				lastByte = data;
				data = m_Data[m_offset++];
			}
			// Data ran out before a CRLF. The partial line is returned with FoundEndOfLine false,
			// and its bytes are already consumed.
			if(retVal.Length > 0){
				retVal.Capacity = (int)retVal.Length;
				return retVal.GetBuffer();
			}
			
			return null;
		}

		/// <summary>
		/// Gets if there is text line available.
		/// </summary>
		public bool FoundEndOfLine
		{
			get{ return m_lineAvailable;}
		}
	}
}
