/*
 * Splits a growing buffer of streamed XMPP text into top-level XML units without building a
 * document tree. Callers Push received text and then call Read repeatedly. Each true result
 * exposes one unit through ElementType and XmlValue: the declaration, the root opening tag, a
 * whole first-level child as a Stanza, or the root closing tag. XmlParserState keeps the scan
 * position, unit start, depth and any half-read tag between calls, so a tag split across two
 * pushes is resumed rather than restarted.
 */
using System.Xml;
using System.Text;
using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	public class XmlParser : ILightXmlParser
	{
		/// <summary>
		/// These machine states record which kind of tag was left unfinished when the buffer ran
		/// out; only StateWaitingNextSymbol means no tag is open.
		/// </summary>
		private const int StateWaitingNextSymbol = 0;
		private const int StateReadingClosingTag = 1;
		private const int StateReadingOpeningTag = 2;
		private const int StateReadingXmlDeclaration = 3;

		private XmlElementType elementType = XmlElementType.Unknown;
		private XmlParserState parserState = new XmlParserState();

		/// <summary>
		/// Holds every pushed chunk; text before FixedChar is already consumed and is removed only
		/// by CleanUpXmlString.
		/// </summary>
		private StringBuilder xmlString = new StringBuilder(1024);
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

		/// <summary>
		/// True when no tag is half-read; the depth and buffered text are not checked.
		/// </summary>
		public bool IsInitialState
		{
			get { return this.ParserState.MachineState == StateWaitingNextSymbol; }
		}

		public void Reset()
		{
			this.xmlString = new StringBuilder(1024);
			this.ParserState.DeepLevel = -1;
			this.ParserState.FixedChar = 0;
			this.ParserState.ParsedChar = 0;
		}

		// Append data for parsing.
		public void Push(string xmlChunk)
		{
			this.xmlString.Append(xmlChunk);
		}

		// Read next XML element(Open tag, Close tag, Data).
		public bool Read()
		{
			this.elementType = XmlElementType.Unknown;
			this.xmlValue = string.Empty;

			// Compaction runs only once the consumed prefix passes half the capacity; e.g. with
			// capacity 1024, FixedChar 600 and ParsedChar 700, 600 characters are removed and
			// ParsedChar becomes 100.
			if (this.ParserState.FixedChar > this.XmlString.Capacity / 2)
			{
				this.CleanUpXmlString();
			}

			this.ReadXmlString();

			// The bool from ReadXmlString is ignored; a unit was found exactly when a reader set
			// ElementType.
			return (this.ElementType != XmlElementType.Unknown);
		}

		public XmlElementType ElementType
		{
			get { return this.elementType; }
		}

		public string XmlValue
		{
			get { return this.xmlValue; }
		}


		/// <summary>
		/// First finishes a tag left open by an earlier call, then finds the next '&lt;' and
		/// dispatches on the character after it. It returns true as soon as a reader completes a
		/// top-level unit; false means no complete unit is buffered yet.
		/// </summary>
		protected bool ReadXmlString()
		{
			while (this.ParserState.ParsedChar < this.XmlString.Length)
			{
				////////////////////////////////////////////
				// Depending on parser state calls needed method.
				if (this.ParserState.MachineState == StateReadingClosingTag)
				{
					// A false result from the resumed reader means the tag is still open and the
					// buffer is exhausted, so more data must be pushed before the tag completes.
					if (!this.ReadingClosingTag())
					{
						return false;
					}

					if (this.ElementType != XmlElementType.Unknown)
					{
						return true;
					}
				}
				else if (this.ParserState.MachineState == StateReadingOpeningTag)
				{
					if (!this.ReadingOpeningTag())
					{
						return false;
					}

					if (this.ElementType != XmlElementType.Unknown)
					{
						return true;
					}
				}
				else if (this.ParserState.MachineState == StateReadingXmlDeclaration)
				{
					if (!this.ReadingXmlDeclaration())
					{
						return false;
					}

					if (this.ElementType != XmlElementType.Unknown)
					{
						return true;
					}
				}

				////////////////////////////////////////////
				// Find opening bracket.
				if (!this.ReadingOpeningBracket())
				{
					return false;
				}

				////////////////////////////////////////////
				// What we received? Tag?
				// Check current char.
				if ((this.ParserState.ParsedChar + 2) < this.XmlString.Length)
				{
					// Reached only when at least two characters follow '<'; e.g. a buffer "<a" of
					// length 2 with ParsedChar 0 fails 0 + 2 < 2 and waits for more data.
					char ch = this.XmlString[this.ParserState.ParsedChar + 1];

					////////////////////////////////////////////
					// comment - <!------ ... ------!>
					if (ch=='!')
					{
						// Steps past this '<' so the next bracket search moves on instead of
						// finding it again.
						this.ParserState.ParsedChar += 1;
					}
					////////////////////////////////////////////
					// xml declaration - <?xml version="1.0" encoding="UTF-16"?>
					else if (ch=='?')
					{
						// A declaration is reported only outside the root; a '<?' inside it is
						// skipped.
						if (this.ParserState.DeepLevel==-1)
						{
							if (!this.ReadingXmlDeclaration())
							{
								return false;
							}

							if (this.ElementType != XmlElementType.Unknown)
							{
								return true;
							}
						}
						else
						{
							this.ParserState.ParsedChar += 1;
						}
					}
					////////////////////////////////////////////
					// Closing tag - </message>
					else if (ch=='/')
					{
						// Depth is lowered before reading, so closing a first-level child gives 0
						// (Stanza) and closing the root gives -1 (EndRoot).
						this.ParserState.DeepLevel--;

						if (!this.ReadingClosingTag())
						{
							return false;
						}

						if (this.ElementType != XmlElementType.Unknown)
						{
							return true;
						}
					}
					////////////////////////////////////////////
					// Opening tag - <message>, <message />
					else
					{
						// Raising the depth first puts the root opening tag at 0 and a first-level
						// child at 1.
						this.ParserState.DeepLevel++;

						if (!this.ReadingOpeningTag())
						{
							return false;
						}

						if (this.ElementType != XmlElementType.Unknown)
						{
							return true;
						}
					}
				}
				else
				{
					// Remote XMPP party sends incomplete XML tag or
					// incomplete XMPP message. We need more data from
					// the XMPP party to be able to parse XML tag or message.
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Only a '&lt;' met at depth -1 or 0 starts a top-level unit, so FixedChar moves only then
		/// and deeper tags stay inside the current stanza's span.
		/// </summary>
		private bool ReadingOpeningBracket()
		{
			while (this.ParserState.ParsedChar < this.XmlString.Length &&
				this.XmlString[this.ParserState.ParsedChar] != '<')
			{
				this.ParserState.ParsedChar++;
			}

			if (this.ParserState.ParsedChar == this.XmlString.Length)
			{
				return false;
			}

			if (this.ParserState.DeepLevel == -1 ||
				this.ParserState.DeepLevel == 0)
			{
				this.ParserState.FixedChar = this.ParserState.ParsedChar;
			}

			return true;
		}

		/// <summary>
		/// The state is set before scanning so that, if no '&gt;' is buffered yet, the next Read
		/// resumes here without changing the depth again.
		/// </summary>
		private bool ReadingClosingTag()
		{
			this.ParserState.MachineState = StateReadingClosingTag;

			while (this.ParserState.ParsedChar < this.XmlString.Length &&
				this.XmlString[this.ParserState.ParsedChar] != '>')
			{
				this.ParserState.ParsedChar++;
			}

			if (this.ParserState.ParsedChar == this.XmlString.Length)
			{
				return false;
			}

			this.ParserState.MachineState = StateWaitingNextSymbol;

			// Values span FixedChar through the '>' inclusive; e.g. FixedChar 10 and '>' at 40
			// give 31 characters, and both indices then move to 41.
			if (this.ParserState.DeepLevel == 0)
			{
				this.elementType = XmlElementType.Stanza;
				this.xmlValue = this.XmlString.ToString(
					this.ParserState.FixedChar,
					this.ParserState.ParsedChar - this.ParserState.FixedChar + 1);

				// Move fixed char to next symbol after '>'.
				this.ParserState.FixedChar = this.ParserState.ParsedChar + 1;
				this.ParserState.ParsedChar = this.ParserState.FixedChar;

				return true;
			}
			
			if (this.ParserState.DeepLevel == -1)
			{
				this.elementType = XmlElementType.EndRoot;
				this.xmlValue = this.XmlString.ToString(
					this.ParserState.FixedChar,
					this.ParserState.ParsedChar - this.ParserState.FixedChar + 1);

				// Move fixed char to next symbol after '>'.
				this.ParserState.FixedChar = this.ParserState.ParsedChar + 1;
				this.ParserState.ParsedChar = this.ParserState.FixedChar;

				return true;
			}

			// A closing tag nested deeper in a stanza only moves past its '>' and scanning
			// continues.
			this.ParserState.ParsedChar++;
			return true;
		}

		/// <summary>
		/// A tag at depth 0 is the root opening and is returned alone; deeper tags, except a
		/// self-closed first-level child, return true with ElementType unset and ParsedChar left on
		/// the '&gt;'.
		/// </summary>
		private bool ReadingOpeningTag()
		{
			this.ParserState.MachineState = StateReadingOpeningTag;

			while (this.ParserState.ParsedChar < this.XmlString.Length &&
				this.XmlString[this.ParserState.ParsedChar] != '>')
			{
				this.ParserState.ParsedChar++;
			}

			if (this.ParserState.ParsedChar == this.XmlString.Length)
			{
				return false;
			}

			this.ParserState.MachineState = StateWaitingNextSymbol;

			if (this.ParserState.DeepLevel == 0)
			{
				this.elementType = XmlElementType.Root;
				this.xmlValue = this.XmlString.ToString(
					this.ParserState.FixedChar,
					this.ParserState.ParsedChar - this.ParserState.FixedChar + 1);

				// Move fixed char to next symbol after '>'.
				this.ParserState.FixedChar = this.ParserState.ParsedChar + 1;
				this.ParserState.ParsedChar = this.ParserState.FixedChar;

				return true;
			}

			// A '/' just before '>' marks a self-closing tag, so the raised depth is undone; e.g.
			// "<presence/>" under the root goes from 1 back to 0 and is returned whole as a
			// Stanza.
			if (this.XmlString[this.ParserState.ParsedChar - 1] == '/')
			{
				this.ParserState.DeepLevel -= 1;

				if (this.ParserState.DeepLevel == 0)
				{
					this.elementType = XmlElementType.Stanza;
					this.xmlValue = this.XmlString.ToString(
						this.ParserState.FixedChar,
						this.ParserState.ParsedChar - this.ParserState.FixedChar + 1);

					// Move fixed char to next symbol after '>'.
					this.ParserState.FixedChar = this.ParserState.ParsedChar + 1;
					this.ParserState.ParsedChar = this.ParserState.FixedChar;

					return true;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns everything from FixedChar through the next '&gt;' as the declaration; a missing
		/// '&gt;' keeps the state so the next call resumes.
		/// </summary>
		private bool ReadingXmlDeclaration()
		{
			this.ParserState.MachineState = StateReadingXmlDeclaration;

			while (this.ParserState.ParsedChar < this.XmlString.Length &&
				this.XmlString[this.ParserState.ParsedChar] != '>')
			{
				this.ParserState.ParsedChar++;
			}

			if (this.ParserState.ParsedChar == this.XmlString.Length)
			{
				return false;
			}

			this.ParserState.MachineState = StateWaitingNextSymbol;
			this.elementType = XmlElementType.XmlDeclaration;
			this.xmlValue = this.XmlString.ToString(
				this.ParserState.FixedChar,
				this.ParserState.ParsedChar - this.ParserState.FixedChar + 1);

			// Move fixed char to next symbol after '>'.
			this.ParserState.FixedChar = this.ParserState.ParsedChar + 1;
			this.ParserState.ParsedChar = this.ParserState.FixedChar;

			return true;
		}

		// Clean up used data in the receiving buffer, because data in this
		// buffer can increase in very quick way.
		protected void CleanUpXmlString()
		{
			// Removing the consumed prefix shifts every index by FixedChar, so ParsedChar is
			// rebased and FixedChar becomes 0.
			this.XmlString.Remove(0, this.ParserState.FixedChar);

			this.ParserState.ParsedChar = this.ParserState.ParsedChar - this.ParserState.FixedChar;
			this.ParserState.FixedChar = 0;
		}
	}

	/// <summary>
	/// Shared by the readers: DeepLevel -1 means outside the root, 0 inside it, and 1 or more
	/// inside a stanza.
	/// </summary>
	public class XmlParserState
	{
		private int parsedChar;
		private int fixedChar;
		private int machineState;
		private int deepLevel;

		public XmlParserState()
		{
			this.deepLevel = -1;
		}

		public int DeepLevel
		{
			get { return this.deepLevel; }
			set { this.deepLevel = value; }
		}

		public int FixedChar
		{
			get { return this.fixedChar; }
			set { this.fixedChar = value; }
		}

		public int ParsedChar
		{
			get { return this.parsedChar; }
			set { this.parsedChar = value; }
		}

		public int MachineState
		{
			get { return this.machineState; }
			set { this.machineState = value; }
		}
	}

    /// <summary>
    /// Plain holder of one account's login settings; Jid stays null until set, while Resource and
    /// Password start empty.
    /// </summary>
    public class XmppAccount
	{
		private Jid jid;
		private string clientLanguage;
		private string resource = string.Empty;
		private string password = string.Empty;

		public XmppAccount()
		{
			this.ClientLanguage = "en";
		}

		public Jid Jid
		{
			get { return this.jid; }
			set { this.jid = value; }
		}

		public string ClientLanguage
		{
			get { return this.clientLanguage; }
			set { this.clientLanguage = value;}
		}

		public string Resource
		{
			get { return this.resource; }
			set { this.resource = value; }
		}

		public string Password
		{
			get { return this.password; }
			set { this.password = value; }
		}
	}
}
