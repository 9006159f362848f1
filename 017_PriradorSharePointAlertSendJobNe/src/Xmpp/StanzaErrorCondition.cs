/*
 * Stanza error conditions are numbered implicitly from 0 in alphabetical order, so BadRequest is
 * the default value. Inserting a member shifts every later value, which matters wherever these
 * numbers are stored or compared.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    // The error conditions are defined in the stanzas namespace ("urn:ietf:params:xml:ns:xmpp-stanzas")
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
        UndefinedCondition,
        UnexpectedRequest
    }
}
