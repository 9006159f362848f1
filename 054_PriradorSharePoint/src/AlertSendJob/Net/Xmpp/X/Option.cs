/*
 * Models an option of a data form field in jabber:x:data. The label sits in an attribute and the
 * value in a child value element, as Field.AddOption fills them.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    public class Option : XmppElement
    {
        public const string TagName = "option";

        public Option(XmppDocument doc)
            : base(Option.TagName, "jabber:x:data", doc)
        {
        }

        public string Label
        {
            get
            {
                return GetAttribute("label");
            }

            set
            {
                SetAttribute("label", value);
            }
        }

        public string OptionValue
        {
            get
            {
                return GetChildNodeInnerText("value", "jabber:x:data");
            }

            set
            {
                SetChildNodeInnerText("value", "jabber:x:data", value);
            }
        }
    }
}
