/*
 * SASL failure conditions in which UndefinedCondition comes first, so it is 0 and the default.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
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
        TemporaryAuthFailure,
    }
}
