/*
 * Kinds of XML piece that an ILightXmlParser reports, with Unknown as zero.
 */
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public enum XmlElementType
    {
        Unknown,
        XmlDeclaration,
        Root,
        Stanza,
        EndRoot,
    }
}
