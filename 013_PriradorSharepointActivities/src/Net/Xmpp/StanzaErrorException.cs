using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	/// <summary>
	/// Carries a stanza error condition and type. Constructors given only a condition derive the
	/// type through XmppElementUtil.GetStanzaErrorType.
	/// </summary>
	public class StanzaErrorException : XmppException
	{
		#region constructors
		/// <summary>
		/// Initializes a new instance of <see cref="StanzaErrorException"/>.
		/// </summary>
		public StanzaErrorException(
			StanzaErrorCondition condition)
			: this(XmppElementUtil.GetStanzaErrorType(condition), condition, string.Empty, null)
		{
		}
        			
		/// <summary>
		/// Initializes a new instance of <see cref="StanzaErrorException"/>.
		/// </summary>
		public StanzaErrorException(
			StanzaErrorType errorType,
			StanzaErrorCondition condition)
			: this(errorType, condition, string.Empty, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StanzaErrorException"/>.
		/// </summary>
        public StanzaErrorException(
			StanzaErrorCondition condition,
			string message)
			: this(XmppElementUtil.GetStanzaErrorType(condition), condition, message, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StanzaErrorException"/>.
		/// </summary>
		public StanzaErrorException(
			StanzaErrorType errorType,
			StanzaErrorCondition condition,
			string message)
			: this(errorType, condition, message, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StanzaErrorException"/>.
		/// </summary>
		public StanzaErrorException(
			StanzaErrorCondition condition,
			string message,
			XmlNode userData)
			: this(XmppElementUtil.GetStanzaErrorType(condition), condition, message, userData)
		{
		}

		/// <summary>
		/// Every other constructor ends here. When not given, message is an empty string and
		/// userData is null.
		/// </summary>
		public StanzaErrorException(
			StanzaErrorType errorType,
			StanzaErrorCondition condition,
			string message,
			XmlNode userData)
			: base(message)
		{
			this.errorType = errorType;
			this.condition = condition;
			this.userData = userData;
		}
		#endregion

		#region public properties
		private StanzaErrorType errorType = StanzaErrorType.Continue;

		private StanzaErrorCondition condition = StanzaErrorCondition.UndefinedCondition;

		private XmlNode userData = null;

		public StanzaErrorCondition Condition
		{
			get { return this.condition; }
		}

		/// <summary>
		/// Optional extra XML attached to the error, or null when none was passed.
		/// </summary>
		public XmlNode UserData
		{
			get { return this.userData; }
		}

		public StanzaErrorType ErrorType
		{
			get { return errorType; }
		}
		#endregion
	}
}
