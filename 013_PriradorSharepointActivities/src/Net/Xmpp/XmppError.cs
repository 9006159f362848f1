/*
 * Stanza error conditions, stream error conditions and stanza error types, as three separate
 * enums.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public enum StanzaErrorCondition
	{
		BadRequest,
		Conflict,
		FeatureNotImplemented,
		Forbidden,
		Gone,
		InternalServerError,
		ItemNotFound,
		JidMalformed,
		NotAcceptable,
		NotAllowed,
		NotAuthorized,
		PaymentRequired,
		RecipientUnavailable,
		Redirect,
		RegistrationRequired,
		RemoteServerNotFound,
		RemoteServerTimeout,
		ResourceConstraint,
		ServiceUnavailable,
		SubscriptionRequired,
		/// <summary>
		/// UndefinedCondition is 20 here, not 0 as in SaslErrorCondition.
		/// </summary>
		UndefinedCondition,
		UnexpectedRequest
	}
	/// <summary>
	/// Stream conditions; Conflict is 2 here but 1 in StanzaErrorCondition, so casting by value
	/// between the two mismatches names.
	/// </summary>
	public enum XmppStreamErrorCondition
	{
		BadFormat,
		BadNamespacePrefix,
		Conflict,
		ConnectionTimeout,
		HostGone,
		HostUnknown,
		ImproperAddressing,
		InternalServerError,
		InvalidFrom,
		InvalidId,
		InvalidNamespace,
		InvalidXml,
		NotAuthorized,
		PolicyViolation,
		RemoteConnectionFailed,
		ResourceConstraint,
		RestrictedXml,
		SeeOtherHost,
		SystemShutdown,
		UndefinedCondition,
		UnsupportedEncoding,
		UnsupportedStanzaType,
		UnsupportedVersion,
		XmlNotWellFormed
	}
	/// <summary>
	/// Stanza error types; Cancel is 0, the default.
	/// </summary>
	public enum StanzaErrorType
	{
		Cancel,
		Continue,
		Modify,
		Auth,
		Wait
	}
}
