using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Diagnostics
{
	/// <summary>
	/// Formats bytes as hex text for logs: a gap after each group and a line break after each row,
	/// with an optional column of printable characters.
	/// </summary>
	public class HexDump
	{
		#region public

		/// <summary>
		/// Converts <b>array</b> of bytes to hex dump.
		/// </summary>
		/// <param name="array">Array of bytes to convert..</param>
		public static string ToString(byte[] array)
		{
			// Defaults: a gap every 8 bytes and a new row every 32. A null array throws on
			// array.Length.
			return ToString(array, array.Length, 8, 32, false);
		}

		/// <summary>
		/// Converts <b>array</b> of <b>count</b>  bytes to hex dump.
		/// </summary>
		/// <param name="array">Array of bytes to convert.</param>
		/// <param name="count">Length of <see cref="array"/> to use. If this count is greater than
		/// <see cref="array" /> length, then <see cref="array" /> length will be used.</param>
		public static string ToString(byte[] array, int count)
		{
			return ToString(array, count, 8, 32, false);
		}
		public static string ToString(byte[] array, int bytesSeparator, int bytesNewLine, bool printChar)
		{
			// Dumps the whole array; a null array throws on array.Length.
			return ToString(array, array.Length, bytesSeparator, bytesNewLine, printChar);
		}
		public static string ToString(byte[] array, int count, int bytesSeparator, int bytesNewLine, bool printChar)
		{
			int dataCount = count;
			// A count larger than the array is cut to the array length. A null array is not
			// guarded and throws at the first read.
			if(array != null && dataCount > array.Length)
				dataCount = array.Length;
			// Capacity guess is 4 characters per byte; the builder grows if the text is longer.
			StringBuilder retVal = new StringBuilder(dataCount * 4);

			for(int i = 0; i < dataCount; i++)
			{
				retVal.Append(array[i].ToString("X2"));
				retVal.Append(" ");

				int dataIndex = i + 1;
				// With 8 per group, the extra space comes after bytes 8, 16, 24 and so on, counted
				// from 1.
				if(dataIndex % bytesSeparator == 0)
					retVal.Append(" ");

				// A row ends after every full row and also after the last byte, so a short last
				// row still gets its text column and newline.
				if(dataIndex % bytesNewLine == 0 || dataIndex == dataCount)
				{
					if(printChar)
						Print(array, i, bytesSeparator, bytesNewLine, retVal);
				
					retVal.Append("\n");
				}
			}
			return retVal.ToString();
		}
		#endregion

		#region private
		private static void Print(byte[] array, int cnt, int columnWidth, int rowWidth, StringBuilder text)
		{
			// Padding is based on the full array length, not on the count passed to ToString.
			int count     = array.Length;
			int a         = cnt + 1;

			// Pads only when the last byte of the array is reached, so the text column of a short
			// last row lines up with full rows.
			if(a == count)
			{
				// add filling spaces.
				int diff			 = rowWidth - (count % rowWidth);
				// For example, with 32 per row and 10 bytes, diff is 22, giving 2 group separators
				// and 22*3+2+1 = 69 spaces.
				int numColumnSeparators = diff/columnWidth;

				// 3 - is a width of a byte in text (3 symbols) and plus 1 space separator.
				text.Append(' ', (diff * 3) + numColumnSeparators + 1);
			}
			
			// One space separates the hex column from the text column.
			text.Append(' ');
			
			// Starts at the first byte of the current row. For example, cnt 40 with rows of 32
			// starts at 32.
			for(int i = (cnt / rowWidth) * rowWidth; i <= cnt; i++)
			{
				char x = (char)array[i];

				switch(x)
				{
					// Control characters and backslashes are escaped so they do not break the dump
					// layout.
					case '\n': text.Append("\\n"); continue;
					case '\r': text.Append("\\r"); continue;
					case '\t': text.Append("\\t"); continue;
					case '\v': text.Append("\\v"); continue;
					case '\\': text.Append("\\\\"); continue; 
				} 
				
				text.Append(x);
			}
		}

		#endregion
	}
}
