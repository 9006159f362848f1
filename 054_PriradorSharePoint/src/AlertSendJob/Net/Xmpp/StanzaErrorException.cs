/*
 * Exception for stanza-level errors. It carries the error type, the condition and an optional XML
 * node of extra data.
 */
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	public class StanzaErrorException : XmppException
	{
		private StanzaErrorType _type = StanzaErrorType.Continue;
		private StanzaErrorCondition _condition = StanzaErrorCondition.UndefinedCondition;
		private XmlNode _userData;

		/// <summary>
		/// Overloads that take no type derive it from the condition through
		/// XmppElementUtil.GetStanzaErrorType.
		/// </summary>
		public StanzaErrorException( StanzaErrorCondition condition )
			: this( XmppElementUtil.GetStanzaErrorType( condition ), condition, string.Empty, null ) {}

		public StanzaErrorException( StanzaErrorType type, StanzaErrorCondition condition )
			: this( type, condition, string.Empty, null ) {}

		public StanzaErrorException( StanzaErrorCondition condition, string message )
			: this( XmppElementUtil.GetStanzaErrorType( condition ), condition, message, null ) {}

		public StanzaErrorException( StanzaErrorType type, StanzaErrorCondition condition, string message )
			: this( type, condition, message, null ) {}

		public StanzaErrorException( StanzaErrorCondition condition, string message, XmlNode userData )
			: this( XmppElementUtil.GetStanzaErrorType( condition ), condition, message, userData ) {}

		/// <summary>
		/// Every overload funnels into this constructor. A missing message becomes an empty string
		/// and missing user data becomes null, and the field initialisers are always overwritten
		/// here.
		/// </summary>
		public StanzaErrorException( StanzaErrorType type, StanzaErrorCondition condition, string message, XmlNode userData )
			: base( message )
		{
			_type = type;
			_condition = condition;
			_userData = userData;
		}

		public StanzaErrorCondition Condition
		{
			get { return _condition; }
		}

		public XmlNode UserData
		{
			get { return _userData; }
		}

		public StanzaErrorType ErrorType
		{
			get { return _type; }
		}
	} // end class StanzaErrorException
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
