/*
 * SASL failure conditions; UndefinedCondition is 0, so an unset value reads as undefined.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl
{
	public enum SaslErrorCondition
	{
		UndefinedCondition,
		Aborted,
		IncorrectEncoding,
		InvalidAuthzid,
		InvalidMechanism,
		MechanismTooWeak,
		NotAuthorized,
		TemporaryAuthFailure
	}
}
