/*
 * Base XMPP exception; its four constructors forward to Exception's, including the protected
 * serialization constructor used during deserialization.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public class XmppException : Exception
	{   
		public XmppException() : base()
		{
		}

		public XmppException(string message) : base(message)
		{
		}

		protected XmppException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}

		public XmppException(string message, Exception inner) : base (message, inner)
		{ 
		}
	}
}
