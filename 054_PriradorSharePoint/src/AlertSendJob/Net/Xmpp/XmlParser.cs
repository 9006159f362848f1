/*
 * Splits a growing stream of XML text into top-level units without building a tree. Push appends
 * chunks, and each Read looks for the next complete unit: a declaration, the root start tag, a
 * direct child of the root (a stanza) or the root end tag. It reports the unit's kind in
 * ElementType and its raw text in XmlValue. XmlParserState keeps the scan position, the start of
 * the unit being collected, the nesting depth and which tag reader was cut off, so a tag split
 * across chunks resumes on the next Read. A false return means more data must be pushed.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class XmlParserState
	{
		/// <summary>
		/// Index of the next buffer character to examine.
		/// </summary>
		private int parsedChar;
		/// <summary>
		/// Start of the unit being collected; text before it has been returned already and may be
		/// cut away.
		/// </summary>
		private int fixedChar;
		/// <summary>
		/// Depth -1 means outside the root, 0 means inside the root, and 1 or more means inside a
		/// stanza.
		/// </summary>
		private int deepLevel = -1;
		/// <summary>
		/// Holds 0 between tags, or 1, 2 or 3 when an end tag, start tag or declaration was cut off
		/// by the end of the buffer.
		/// </summary>
		private int machineState;

		public XmlParserState()
		{
		}

		public int DeepLevel
		{
			get { return deepLevel; }
			set { deepLevel = value; }
		}

		public int FixedChar
		{
			get { return fixedChar; }
			set { fixedChar = value; }
		}

		public int ParsedChar
		{
			get { return parsedChar; }
			set { parsedChar = value; }
		}

		public int MachineState
		{
			get { return machineState; }
			set { machineState = value; }
		}
	} // end class XmlParserState

	public class XmlParser : ILightXmlParser
	{
		private XmlElementType elementType;
		private XmlParserState parserState = new XmlParserState();
		private StringBuilder xmlString = new StringBuilder( 1024 );
		private string xmlValue = string.Empty;

		public XmlParser()
		{
		}

		protected XmlParserState ParserState
		{
			get { return parserState; }
		}

		protected StringBuilder XmlString
		{
			get { return xmlString; }
		}

		public bool IsInitialState
		{
			get { return ParserState.MachineState == 0; }
		}

		public void Reset()
		{
			xmlString = new StringBuilder( 1024 );
			ParserState.DeepLevel = -1;
			ParserState.FixedChar = 0;
			ParserState.ParsedChar = 0;
		}

		public void Push( string xmlChunk )
		{
			xmlString.Append( xmlChunk );
		}

		public bool Read()
		{
			// Cleared first so that a false return never leaves the previous unit visible.
			elementType = XmlElementType.Unknown;
			xmlValue = string.Empty;

			// Cuts away the consumed prefix once it passes half the capacity. For example, with
			// capacity 1024 a FixedChar of 600 removes 600 characters.
			if ( ParserState.FixedChar > XmlString.Capacity / 2 )
			{
				CleanUpXmlString();
			}
			ReadXmlString();

			return ElementType != XmlElementType.Unknown;
		}

		public XmlElementType ElementType
		{
			get { return elementType; }
		}

		public string XmlValue
		{
			get { return xmlValue; }
		}

		protected bool ReadXmlString()
		{
			while ( ParserState.ParsedChar < XmlString.Length )
			{
				// Handle still-open tags
				if ( ParserState.MachineState == 1 )
				{
					// A resumed tag skips the depth change below, because that change was applied
					// before the tag was cut off.
					if ( !ReadEndTag() ) return false;
					if ( ElementType != XmlElementType.Unknown ) return true;
				}
				else if ( ParserState.MachineState == 2 )
				{
					if ( !ReadStartTag() ) return false;
					if ( ElementType != XmlElementType.Unknown ) return true;
				}
				else if ( ParserState.MachineState == 3 )
				{
					if ( !ReadXmlDeclaration() ) return false;
					if ( ElementType != XmlElementType.Unknown ) return true;
				}

				// Skip all the non '<' chars
				if ( !SkipBetweenElements() )
				{
					return false;
				}

				// Read the tag
				if ( ParserState.ParsedChar + 2 < XmlString.Length )
				{
					// The character after '<' picks the tag kind. '!' is stepped over, '?' is a
					// declaration only outside the root, '/' closes an element and anything else
					// opens one.
					char tagCharacter = XmlString[ ParserState.ParsedChar + 1 ];
					if ( tagCharacter == '!' )
					{
						// CData don't handle
						ParserState.ParsedChar++;
					}
					else if ( tagCharacter == '?' )
					{
						if ( ParserState.DeepLevel == -1 )
						{
							if ( !ReadXmlDeclaration() ) return false;
							if ( ElementType != XmlElementType.Unknown ) return true;
						}
						else
						{
							// Weird tag, ignore
							ParserState.ParsedChar++;
						}
					}
					else if ( tagCharacter == '/' )
					{
						// Depth drops before reading the tag. Trace: the root opens at 0,
						// <message> goes to 1, and </message> returns to 0 and completes a stanza.
						ParserState.DeepLevel--;
						if ( !ReadEndTag() ) return false;
						if ( ElementType != XmlElementType.Unknown ) return true;
					}
					else
					{
						ParserState.DeepLevel++;
						if ( !ReadStartTag() ) return false;
						if ( ElementType != XmlElementType.Unknown ) return true;
					}
				}
				else
				{
					// Fewer than three characters are buffered from the '<'. ParsedChar stays on
					// it, so the next Read retries this tag.
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// SkipBetweenElements
		/// asumes string.Length and character at (startPos-1) equals '>' and skips
		/// forward to the first occurence (if any) of '&lt;'.
		/// </summary>
		private bool SkipBetweenElements()
		{
			while ( ParserState.ParsedChar < XmlString.Length && XmlString[ ParserState.ParsedChar ] != '<' )
			{
				ParserState.ParsedChar++;
			}

			if ( ParserState.ParsedChar == XmlString.Length ) return false;
			// Between top-level units FixedChar jumps to the '<', so whitespace between stanzas
			// never enters XmlValue.
			if ( ParserState.DeepLevel == -1 || ParserState.DeepLevel == 0 ) ParserState.FixedChar = ParserState.ParsedChar;

			return true;
		}

		private bool ReadEndTag()
		{
			ParserState.MachineState = 1;
			while ( ParserState.ParsedChar < XmlString.Length && XmlString[ ParserState.ParsedChar ] != '>' )
			{
				ParserState.ParsedChar++;
			}

			if ( ParserState.ParsedChar == XmlString.Length ) return false;

			ParserState.MachineState = 0;

			// Depth 0 here means a direct child of the root closed, so the text from FixedChar
			// through '>' is one stanza.
			if ( ParserState.DeepLevel == 0 )
			{
				elementType = XmlElementType.Stanza;
				xmlValue = XmlString.ToString( ParserState.FixedChar, ParserState.ParsedChar - ParserState.FixedChar + 1 );
				ParserState.FixedChar = ParserState.ParsedChar + 1;
				ParserState.ParsedChar = ParserState.FixedChar;
				return true;
			}
			else if ( ParserState.DeepLevel == -1 )
			{
				elementType = XmlElementType.EndRoot;
				xmlValue = XmlString.ToString( ParserState.FixedChar, ParserState.ParsedChar - ParserState.FixedChar + 1 );
				ParserState.FixedChar = ParserState.ParsedChar + 1;
				ParserState.ParsedChar = ParserState.FixedChar;
				return true;
			}
			
			// A nested end tag; the scan steps past its '>' and continues.
			ParserState.ParsedChar++;
			return true;
		}

		private bool ReadStartTag()
		{
			ParserState.MachineState = 2;
			while ( ParserState.ParsedChar < XmlString.Length && XmlString[ ParserState.ParsedChar ] != '>' )
			{
				ParserState.ParsedChar++;
			}
			if ( ParserState.ParsedChar == XmlString.Length ) return false;

			ParserState.MachineState = 0;

			// The root start tag is returned alone because the root stays open for the whole
			// stream.
			if ( ParserState.DeepLevel == 0 )
			{
				elementType = XmlElementType.Root;
				xmlValue = XmlString.ToString( ParserState.FixedChar, ParserState.ParsedChar - ParserState.FixedChar + 1 );
				ParserState.FixedChar = ParserState.ParsedChar + 1;
				ParserState.ParsedChar = ParserState.FixedChar;
				return true;
			}

			// A self-closing tag undoes its depth increase. For example, <presence/> goes from 0
			// to 1 and back to 0, which completes a stanza.
			if ( XmlString[ ParserState.ParsedChar - 1 ] == '/' )
			{
				ParserState.DeepLevel--;

				if ( ParserState.DeepLevel == 0 )
				{
					elementType = XmlElementType.Stanza;
					xmlValue = XmlString.ToString( ParserState.FixedChar, ParserState.ParsedChar - ParserState.FixedChar + 1 );
					ParserState.FixedChar = ParserState.ParsedChar + 1;
					ParserState.ParsedChar = ParserState.FixedChar;
					return true;
				}
			}
			return true;
		}

		private bool ReadXmlDeclaration()
		{
			ParserState.MachineState = 3;
			while ( ParserState.ParsedChar < XmlString.Length && XmlString[ ParserState.ParsedChar ] != '>' )
			{
				ParserState.ParsedChar++;
			}
			if ( ParserState.ParsedChar == XmlString.Length ) return false;

			ParserState.MachineState = 0;
			elementType = XmlElementType.XmlDeclaration;
			xmlValue = XmlString.ToString( ParserState.FixedChar, ParserState.ParsedChar - ParserState.FixedChar + 1 );
			ParserState.FixedChar = ParserState.ParsedChar + 1;
			ParserState.ParsedChar = ParserState.FixedChar;

			return true;
		}

		protected void CleanUpXmlString()
		{
			// Positions shift by the removed length, so FixedChar 600 and ParsedChar 650 become 0
			// and 50.
			XmlString.Remove( 0, ParserState.FixedChar );
			ParserState.ParsedChar = ParserState.ParsedChar - ParserState.FixedChar;
			ParserState.FixedChar = 0;
		}
	} // end class XmlParser
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
