/*
 * XML element named content in the OMS namespace, with contentType, contentId and contentLocation
 * exposed as attributes. The constants are MIME-type strings meant for ContentType. The
 * constructor only creates the element in the given document, so the caller must still append it
 * somewhere. Getters return an empty string when the attribute is absent, as
 * XmlElement.GetAttribute does.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
	public class ContentNode : OmsElement
	{
		public const string TagName = "content";
		public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

		public const string TextContentTypeName				= "text/plain";
		public const string StaticImageContentTypeName			= "image/jpeg";
		public const string MultiFrameImageContentTypeName		= "image/gif";
		public const string MidiAudioContentTypeName			= "Audio/mid";
		public const string AmrSoundContentTypeName			= "Audio/AMR";

        public string ContentType
        {
            get { return GetAttribute("contentType"); }
            set { SetAttribute("contentType", value); }
        }

        public string ContentId
        {
            get { return GetAttribute("contentId"); }
            set { SetAttribute("contentId", value); }
        }

        public string ContentLocation
        {
            get { return GetAttribute("contentLocation"); }
            set { SetAttribute("contentLocation", value); }
        }

		public ContentNode(OmsDocument document)	
			: base(TagName, NamespaceUri, document)
		{
		}
	}
}
