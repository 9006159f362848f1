/*
 * Stream error conditions are numbered implicitly from 0 in alphabetical order, so BadFormat is
 * the default value and XmlNotWellFormed is 23. Adding a member in the middle renumbers every
 * later one, which matters wherever the numeric values are persisted or compared.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    // The error conditions are defined in the streams namespace ("http://etherx.jabber.org/streams").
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
        XmlNotWellFormed,
    }
}
