/*
 * A low-level IMAP client that opens a TCP connection to a mail server, optionally wrapped in TLS,
 * checks the server greeting, and lets code in the same assembly write tagged commands and read
 * reply lines. Connect must run first. It creates the TcpClient, picks the plain or SSL stream,
 * builds the shared StreamReader, and moves the state from Connecting to either Connected or
 * Closed. SendCommand and SendRaw write Encoding.Default bytes to whichever stream UseSsl
 * selected. ReadResponse and ReadMultilineResponse pull lines through that same reader. Failures
 * are wrapped in the small Imap exception hierarchy declared after the client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Globalization;
using System.Diagnostics;
using System.Net.Mail;
using System.Net.Security;
using System.IO;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	internal class ImapClient : IDisposable
	{
		string m_Host;
		int m_Port = 143;
		bool m_SSL;
		TcpClient m_TCP_Client;
		Stream m_NetStream;
		SslStream m_SSL_NetStream;
		StreamReader m_RD;
		ConnectionState m_ConnectionState;

		/// <summary>
		/// Timeouts are in milliseconds. They are copied onto the socket only inside Connect, so
		/// changing them after connecting has no effect.
		/// </summary>
		int m_Timeout = 1000000;
		int m_SendTimeout = 1000000;

		LoginType m_LoginType;
		/// <summary>
		/// Counter behind NextTag and CurrentTag. It starts at 0 and only grows.
		/// </summary>
		int m_CmdTag;

		internal TcpClient Client
		{
			get
			{
				return m_TCP_Client;
			}
			set
			{
				m_TCP_Client = value;
			}
		}

		internal Stream BaseStream
		{
			get
			{
				return m_NetStream;
			}
			set
			{
				m_NetStream = value;
			}
		}

		internal SslStream SecureStream
		{
			get
			{
				return m_SSL_NetStream;
			}
			set
			{
				m_SSL_NetStream = value;
			}
		}

		internal StreamReader Reader
		{
			get
			{
				return m_RD;
			}
			set
			{
				m_RD = value;
			}
		}

		internal ConnectionState State
		{
			get
			{
				return m_ConnectionState;
			}
			set
			{
				m_ConnectionState = value;
			}
		}

		internal string NextTag
		{
			get
			{
				// Reading this property uses up a tag: it formats the counter and then increments
				// it. The first read gives "kw0000 ", the next "kw0001 ", and past 9999 the number
				// just grows longer, as in "kw10000 ".
				return "kw" + (m_CmdTag++).ToString().PadLeft(4, '0') + " ";
			}
		}

		internal string CurrentTag
		{
			get
			{
				// Rebuilds the tag last handed out by NextTag without advancing the counter. It
				// only matches a sent command after at least one NextTag read.
				return "kw" + (m_CmdTag - 1).ToString().PadLeft(4, '0') + " ";
			}
		}

		public LoginType LoginMethod
		{
			get
			{
				return m_LoginType;
			}
			set
			{
				m_LoginType = value;
			}
		}

		public string Host
		{
			get
			{
				return m_Host;
			}
			set
			{
				m_Host = value;
			}
		}

		public int Port
		{
			get
			{
				return m_Port;
			}
			set
			{
				m_Port = value;
			}
		}

		public bool UseSsl
		{
			get
			{
				return m_SSL;
			}
			set
			{
				m_SSL = value;
			}
		}

		public int ReceiveTimeout
		{
			get
			{
				return m_Timeout;
			}
			set
			{
				m_Timeout = value;
			}
		}

		public int SendTimeout
		{
			get
			{
				return m_SendTimeout;
			}
			set
			{
				m_SendTimeout = value;
			}
		}

		/// <summary>
		/// Read-only view of the same field that State sets.
		/// </summary>
		public ConnectionState CurrentState
		{
			get
			{
				return m_ConnectionState;
			}
		}

		public ImapClient(string Host, int Port, bool SSL)
		{
			m_Host = Host;
			m_Port = Port;
			m_SSL = SSL;
		}

		public ImapClient(string Host, int Port)
		{
			m_Host = Host;
			m_Port = Port;
		}

		public ImapClient(string Host)
		{
			m_Host = Host;
		}

		public ImapClient()
		{
			// Targets the local machine on the default port 143, without SSL.
			m_Host = "127.0.0.1";
		}

		public bool Connect()
		{
			//================
			//Open TCP Connection
			//================

			m_ConnectionState = ConnectionState.Connecting;
			m_TCP_Client = new TcpClient();
			m_TCP_Client.ReceiveTimeout = ReceiveTimeout;
			m_TCP_Client.SendTimeout = this.SendTimeout;

			try
			{
				m_TCP_Client.Connect(m_Host, m_Port);

				//================
				//Start Reader
				//================

				if (m_SSL == false)
				{
					m_NetStream = m_TCP_Client.GetStream();
					m_RD = new StreamReader(m_NetStream, Encoding.Default);
				}
				else
				{
					// The callback below rejects any certificate with policy errors.
					// AuthenticateAsClient then throws, and the catch reports it as a failed
					// connection. The host name passed is the name the certificate is checked
					// against.
					m_SSL_NetStream = new SslStream((System.IO.Stream)m_TCP_Client.GetStream(), false, new RemoteCertificateValidationCallback(this.ValidateServerCertificate));
					m_SSL_NetStream.AuthenticateAsClient(m_Host);

					m_RD = new StreamReader(m_SSL_NetStream, Encoding.Default);
				}

				//================
				//Read Greeting
				//================

				string Response = ReadResponse();
				// The server must greet with an untagged "* OK " line. Any other first line is
				// treated as a failure.
				if (Response.StartsWith("* OK "))
				{
					m_ConnectionState = ConnectionState.Connected;
					return true;
				}
				else
				{
					// This throw is caught by the catch below and rewrapped as "Connection
					// Failed", with this greeting exception as its inner exception.
					throw new ImapConnectionException(Response);
				}
			}
			catch (Exception ex)
			{
				// Every failure, including a rejected greeting, leaves the state Closed.
				m_ConnectionState = ConnectionState.Closed;
				throw new ImapConnectionException("Connection Failed", ex);
			}
		}

		public bool Disconnect()
		{
			try
			{
				// Only the TcpClient is closed here; the stream and reader fields keep their
				// references. If Connect never ran, the client is null and the resulting error is
				// wrapped.
				m_TCP_Client.Close();
				m_ConnectionState = ConnectionState.Closed;
				return true;
			}
			catch (System.Exception ex)
			{
				throw new ImapConnectionException("Error Closing Connection", ex);
			}
		}

		public void Dispose()
		{
			// Dispose only drops references and closes nothing. An open connection stays open
			// unless Disconnect was called.
			this.m_TCP_Client = null;
			this.m_RD = null;
			this.m_NetStream = null;
			this.m_SSL_NetStream = null;
		}

		//================
		//Low Level Write
		//================
		internal void SendCommand(string line)
		{

			// Each command takes a fresh tag. The line is sent exactly as given after the tag, so
			// any line terminator must already be part of it.
			line = NextTag + line;

			// Uses Encoding.Default, the same encoding the reader was built with in Connect.
			byte[] data = Encoding.Default.GetBytes((line).ToCharArray());

			try
			{
				if (m_SSL == false)
				{
					m_NetStream.Write(data, 0, data.Length);
				}
				else
				{
					m_SSL_NetStream.Write(data, 0, data.Length);
				}
			}
			catch (Exception ex)
			{
				// Only the message of the underlying error is carried into the new exception.
				throw new Exception("Write error :" + ex.Message);
			}
		}

		//================
		//Low Level Write
		//================
		internal void SendRaw(string line)
		{

			// No tag is added and the counter is unchanged, so CurrentTag still names the last
			// command sent.
			byte[] data = Encoding.Default.GetBytes((line).ToCharArray());

			try
			{
				if (m_SSL == false)
				{
					m_NetStream.Write(data, 0, data.Length);
				}
				else
				{
					m_SSL_NetStream.Write(data, 0, data.Length);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Write error :" + ex.Message);
			}
		}

		internal string ReadResponse()
		{
			return ReadResponseLine(true);
		}

		//================
		//Low Level Read
		//================
		internal string ReadResponseLine(bool ThrowError)
		{
			// Returns one line without its terminator; at the end of the stream, ReadLine returns
			// null.
			string Response = Reader.ReadLine();

			return Response;
		}

		internal string[] ReadMultilineResponse()
		{
			List<string> Response = new List<string>();
			string strLine;

			//================
			// Continue reading until the first chars are the comand tag
			//================

			do
			{
				// Untagged lines start with "*". The loop stops at the first line that does not,
				// usually the tagged completion line, and that line is kept as the last array
				// element.
				strLine = Reader.ReadLine();

				Response.Add(strLine);
			}
			while (strLine.StartsWith("*"));

			return Response.ToArray();
		}

		private bool ValidateServerCertificate(
			  object sender,
			  System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			  System.Security.Cryptography.X509Certificates.X509Chain chain,
			  System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// Policy errors are written to Trace before the certificate is rejected. True is
			// returned only when there are none.
			if (sslPolicyErrors != SslPolicyErrors.None)
			{
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Certificate error: {0}", sslPolicyErrors));
			}

			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}

	/// <summary>
	/// Root of the Imap exceptions, so catching it handles them all. Response errors derive from
	/// command errors, and login errors derive from ImapException.
	/// </summary>
	internal class ImapExceptionBase : Exception
	{
		public ImapExceptionBase() { }
		public ImapExceptionBase(string message) : base(message) { }
		public ImapExceptionBase(string message, System.Exception inner) : base(message, inner) { }
	}

	internal class ImapConnectionException : ImapExceptionBase
	{
		public ImapConnectionException() { }
		public ImapConnectionException(string message) : base(message) { }
		public ImapConnectionException(string message, System.Exception inner) : base(message, inner) { }
	}

	internal class ImapCommandException : ImapExceptionBase
	{
		public ImapCommandException() { }
		public ImapCommandException(string message) : base(message) { }
		public ImapCommandException(string message, System.Exception inner) : base(message, inner) { }
	}

	internal class ImapResponseException : ImapCommandException
	{
		public ImapResponseException() { }
		public ImapResponseException(string message) : base(message) { }
		public ImapResponseException(string message, System.Exception inner) : base(message, inner) { }
	}

	internal class ImapException : ImapExceptionBase
	{
		public ImapException() { }
		public ImapException(string message) : base(message) { }
		public ImapException(string message, System.Exception inner) : base(message, inner) { }
	}

	internal class ImapLoginException : ImapException
	{
		public ImapLoginException() { }
		public ImapLoginException(string message) : base(message) { }
		public ImapLoginException(string message, System.Exception inner) : base(message, inner) { }
	}
}
