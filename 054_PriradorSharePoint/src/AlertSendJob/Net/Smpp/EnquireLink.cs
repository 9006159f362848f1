/*
 * Request and response PDUs that pass only their command id to the base and add no body fields.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class EnquireLink : PduItem
    {
        public EnquireLink() : base(SmppCommandId.EnquireLink) { }
    }

    public class EnquireLinkResp : PduRespItem
    {
        public EnquireLinkResp() : base(SmppCommandId.EnquireLinkResp) { }
    }
}
