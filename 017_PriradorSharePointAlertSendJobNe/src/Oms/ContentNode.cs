namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
	public class ContentNode : OmsElement
	{
		public const string TagName = "content";
		public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

		public const string TextContentеTypeName				= "text/plain";
		public const string StaticImageContentеTypeName			= "image/jpeg";
		public const string MultiFrameImageContentеTypeName		= "image/gif";
		public const string MidiAudioContentеTypeName			= "Audio/mid";
		public const string AmrSoundContentеTypeName			= "Audio/AMR";

        public string ContentеType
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
