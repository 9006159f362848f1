/*
 * Carries a stream error condition, a message and an optional XML node; the two shorter
 * constructors chain to the three-argument one, supplying an empty message and a null node.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// An exception type specifically for stream errors.
	/// </summary>
	public class XmppStreamErrorException : XmppException
	{
		/// <summary>
		/// Every constructor ends in the three-argument one, so this UndefinedCondition default is
		/// always replaced by the caller's value.
		/// </summary>
		XmppStreamErrorCondition condition = XmppStreamErrorCondition.UndefinedCondition;
		XmlNode userData;
		
		public XmppStreamErrorException(XmppStreamErrorCondition c) : this(c, String.Empty, null)
		{
		}
		
		public XmppStreamErrorException(XmppStreamErrorCondition c, string message) : this(c, message, null)
		{
		}
		
		public XmppStreamErrorException(XmppStreamErrorCondition c, string message, XmlNode data) : base(message)
		{
			condition = c;
			userData = data;
		}
		
		public XmppStreamErrorCondition Condition
		{
			get
			{
				return condition;
			}
		}
		
		public XmlNode UserData
		{
			get
			{
				return userData;
			}
		}
	}
}
