/*
 * XML element named error in the OMS namespace, with its code and severity held as attributes.
 * Reading Code or Severity before it is set gives an empty string, not null.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
	public class ErrorNode : OmsElement
	{
		public const string TagName = "error";
		public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

		
		/// <summary>
		/// These strings are meant for the code attribute. Code returns the stored text as is, so a
		/// missing attribute reads as an empty string, which matches none of these.
		/// </summary>
		public const string OkCodeName					= "ok";	
		public const string InvalidUserCodeName			= "invalidUser";
		public const string UnregisteredUserCodeName	= "unregisteredUser";
		public const string UnregisteredServiceCodeName	= "unregisteredService";
		public const string ExpiredUserCodeName			= "expiredUser";
		public const string InvalidRecipientCodeName	= "expiredUser";
		public const string CrossCarrierCodeName		= "crossCarrier";
		public const string InvalidCharCodeName			= "invalidChar";
		public const string InvalidMediaCodeName		= "invalidMedia";
		public const string PerDayMsgLimitCodeName		= "perDayMsgLimit";
		public const string PerMonthMsgLimitCodeName	= "perMonthMsgLimit";
		public const string LengthLimitCodeName			= "lengthLimit";
		public const string SizeLimitCodeName			= "sizeLimit";
		public const string SlidesLimitCodeName			= "slidesLimit";
		public const string InvalidFormatCodeName		= "invalidFormat";
		public const string ServiceNetworkFormatCodeName= "serviceNetwork";
		public const string NoScheduledCodeName			= "noScheduled";
		public const string LowBalanceCodeName			= "lowBalance";
		public const string ceasedServiceCodeName		= "ceasedService";
		public const string OtherCodeName				= "other";

        public string Code
        {
            get { return GetAttribute("code"); }
            set { SetAttribute("code", value); }
        }

        public string Severity
        {
            get { return GetAttribute("severity"); }
            set { SetAttribute("severity", value); }
        }

		/// <summary>
		/// Creates the element owned by the document without attaching it; appending it to a parent
		/// is the caller's job, and both attributes start absent.
		/// </summary>
		public ErrorNode(OmsDocument document)	
			: base(TagName, NamespaceUri, document)
		{
		}
	}
}
