/*
 * A value element in jabber:x:data; Field.AddValue casts to this type.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    public class Value : XmppElement
    {
        public const string TagName = "value";

        public Value(XmppDocument doc)
            : base(Value.TagName, "jabber:x:data", doc)
        {
        }
    }
}
