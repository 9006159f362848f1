using System;
using System.Text;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	/// <summary>
	///Text reader. This is used to get CRLF fixed lines from network streams.
	/// </summary>
	internal class LineBuffer
	{
		StringBuilder m_buffer = new StringBuilder();
		protected string newLine = "\r\n";

		public LineBuffer()
		{}
		
		public string NewLine
		{
			get{ return newLine;}
			set{ newLine = value;}
		}
		
		public void AppendChars(char[] buffer)
		{
			m_buffer.Append(buffer);
		}

		public void Append(string buffer)
		{
			m_buffer.Append(buffer);
		}

		public string ReadLine()
		{		
			string data = m_buffer.ToString();		
			int lineStartPos = data.IndexOf(newLine);
			// Null means no complete line yet. The buffered text is kept until more is appended.
			if(lineStartPos == -1){
				return null;
			}

			// Remove readed line data from buffer.
			m_buffer.Remove(0,(lineStartPos + newLine.Length));

			return data.Substring(0,lineStartPos);
		}
	}
}
