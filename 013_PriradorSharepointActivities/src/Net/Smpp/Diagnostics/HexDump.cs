/*
 * Turns a byte array into hex text. Each byte becomes two uppercase hex digits and a space, with
 * an extra space after every bytesSeparator bytes. A line break follows every bytesNewLine bytes
 * and the last byte, optionally preceded by that line's bytes as characters from ToChar.
 */
using System;
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Smpp.Diagnostics
{
	public class HexDump
	{
		public static string ToString( byte[] array)
		{
			return ToString( array, array.Length, 8, 32, false);
		}

		public static string ToString(byte[] array, int count)
		{
			return ToString( array, count, 8, 32, false);
		}

		public static string ToString(byte[] array, int bytesSeparator, 
			int bytesNewLine, bool printChar )
		{
			return ToString( array, array.Length, bytesSeparator, bytesNewLine, printChar);
		}

		public static string ToString( byte[] array, int count, int bytesSeparator,
			int bytesNewLine, bool printChar )
		{
			// Both spacing values serve as divisors, so each must be non-zero.
			int arrayLen = count;

			StringBuilder dump = new StringBuilder( arrayLen * 4 );
			for( int i=0; i<arrayLen; i++) 
			{
				dump.Append( array[i].ToString("X2"));
				dump.Append(" ");

				int iteration = i + 1;	
				if ( iteration % bytesSeparator == 0 ) 
				{
					dump.Append( " " );
				}

				if ( (iteration % bytesNewLine == 0 ) || (iteration == arrayLen ) )
				{
					if ( printChar ) 
					{
						ToChar( array, i, bytesSeparator, bytesNewLine, dump);
					}
					dump.Append("\n");
				}
			}
			return dump.ToString();
		}

		static void ToChar( byte[] array, int Index, int bytesSeparate, 
			int bytesNewLine, StringBuilder log )
		{
			int len = array.Length;

			int arrayIndex = Index + 1;

			if ( arrayIndex == len ) 
			{
				// Pads a short last line so its characters line up with full lines. For example,
				// 10 bytes at 32 per line leave 22 empty slots, so 22*3 + 22/8 + 1 = 69 spaces are
				// added.
				int count = bytesNewLine - len % bytesNewLine;
				int charCount = count / bytesSeparate;
				log.Append( ' ', count * 3 + charCount + 1 );
			}
			log.Append( ' ' );
			// Starts at the first byte of the current line; for example, index 40 at 32 bytes per
			// line starts at 32.
			for( int j = Index / bytesNewLine * bytesNewLine; j <= Index; j++ ) 
			{
				char c = (char)array[j];
				switch ( c ) 
				{
					case '\n':
						log.Append( "\\n");
						break;
					case '\r':
						log.Append( "\\r");
						break;
					case '\v':
						log.Append( "\\v");
						break;
					case '\\':
						log.Append( "\\\\");
						break;
					case '\t':
						log.Append( "\\t");
						break;
					default:
						log.Append( c );
						break;
				}
			}
		}
	}
}
