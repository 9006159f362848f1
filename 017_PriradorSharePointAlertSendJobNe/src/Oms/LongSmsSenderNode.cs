/*
 * XML element named LONG_SMS_SENDER in the OMS namespace, whose four integer limits are stored as
 * attribute text. Setters write value.ToString() and getters parse it back with int.Parse. Reading
 * an attribute that was never set, or that holds non-numeric text, therefore throws
 * FormatException, since GetAttribute returns an empty string for a missing attribute.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
	public class LongSmsSenderNode : OmsElement
	{
		public const string TagName = "LONG_SMS_SENDER";
		public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

        public int MaxRecipientsPerMessage
        {
            get { return int.Parse(GetAttribute("maxRecipientsPerMessage")); }
            set { SetAttribute("maxRecipientsPerMessage", value.ToString()); }
        }

        public int MaxMessagesPerSend
        {
            get { return int.Parse(GetAttribute("maxMessagesPerSend")); }
            set { SetAttribute("maxMessagesPerSend", value.ToString()); }
        }

        public int MaxSbcsPerMessage
        {
            get { return int.Parse(GetAttribute("maxSbcsPerMessage")); }
            set { SetAttribute("maxSbcsPerMessage", value.ToString()); }
        }

        public int MaxDbcsPerMessage
        {
            get { return int.Parse(GetAttribute("maxDbcsPerMessage")); }
            set { SetAttribute("maxDbcsPerMessage", value.ToString()); }
        }

		public LongSmsSenderNode(OmsDocument document)	
			: base(TagName, NamespaceUri, document)
		{
		}
	}
}
