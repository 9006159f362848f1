/*
 * Data form types as sequential values rather than flags, with None (0) as the default.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    // source: Data Forms, http://www.ietf.org/internet-drafts/draft-ietf-xmpp-xep-0004-07.txt
    public enum DataFormType
    {
        None = 0x00,
        Form = 0x01,
        Submit = 0x02,
        Cancel = 0x03,
        Result = 0x04,
    }
}
