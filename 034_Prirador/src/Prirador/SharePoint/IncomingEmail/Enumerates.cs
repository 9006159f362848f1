/*
 * Enumerations for the incoming-email feature. They cover where attachments go in a document
 * library, the kinds of processor and the mail protocols. They also cover mail connection states,
 * security, login methods, MIME disposition, body encodings and parser states, plus a delegate
 * type that maps a string to a string array.
 */
namespace Prirador.SharePoint.IncomingEmail
{
	public enum DocumentLibraryAttachmentGroup
	{
		None,
		SaveToRoot,
		SaveToSubjectFolder,
		SaveToSenderFolder,
		SaveToEmailFolder
	}

	public enum EmailProcessorType
	{
		None,
		List,
		Folder
	}

    public enum ConnectionType
    {
        Pop3,
        Imap
    }
}

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
    public enum ConnectionState
    {
        Connecting,
        Connected,
        Authenticating,
        Open,
        Broken,
        Closed

    }

    public enum SecureConnectionType
    {
        None,
        Ssl,
        Tls
    }

    public enum LoginType
    {
        NONE,
        PLAIN,
        LOGIN,
        CRAM_MD5
    }

    public enum Disposition
    {
        Attachment,
        Inline,
        /// <summary>
        /// Unknown is pinned to 40, so it does not follow Inline (1), and the values 2 to 39 have
        /// no name.
        /// </summary>
        Unknown = 40
    }

    public enum BodyPartEncoding
    {
        UTF7,
        UTF8,
        BASE64,
        QUOTEDPRINTABLE,
        UNKNOWN,
        NONE,
    }

    public enum DataParseStatus
    {
        NeedMoreData,   // need more data for parser
        ContinueParsing,  // not complete parse, continue
        Done,           // Done with parsing and was sucessful
        Invalid,        // Done with parsing but there was some problem
    }

    internal delegate string[] AddressListParser(string value);

}
