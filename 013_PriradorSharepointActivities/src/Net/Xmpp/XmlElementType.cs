/*
 * Kinds of XML element; Unknown is 0, the enum's default value.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public enum XmlElementType
	{
		Unknown,
		XmlDeclaration,
		Root,
		Stanza,
		EndRoot
	}
}
