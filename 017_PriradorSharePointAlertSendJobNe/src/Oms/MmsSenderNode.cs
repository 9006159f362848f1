/*
 * Defines the OMS sender element types, with MMS sender limits kept as XML attributes on the
 * element. Each property reads and parses its attribute on every get, so a missing or malformed
 * value throws only when it is read, not when the node is built.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
	/// <summary>
	/// Base for the sender element types; its constructor is protected, so it can only be built
	/// through a subclass such as MmsSenderNode.
	/// </summary>
	public class OmsSenderNode : OmsElement
	{
		protected OmsSenderNode(string elementName, string namespaceUri, OmsDocument ownerDocument)
			: base(elementName, namespaceUri, ownerDocument)
		{
		}
	}

	public class MmsSenderNode : OmsSenderNode
	{
		public const string TagName = "MMS_SENDER";
		public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

		public bool SupportSlide
		{
			get { return Boolean.Parse(GetAttribute("supportSlide")); }
			// bool.ToString gives "True" or "False", so it is lowercased to the XML form;
			// Boolean.Parse reads either case back.
			set { SetAttribute("supportSlide", value.ToString().ToLower()); }
		}

		public int MaxRecipientsPerMessage
		{
			// Int32.Parse throws if the attribute text is not a whole number.
			get { return Int32.Parse(GetAttribute("maxRecipientsPerMessage")); }
			set { SetAttribute("maxRecipientsPerMessage", value.ToString()); }
		}

		public int MaxSizePerMessage
		{
			get { return Int32.Parse(GetAttribute("maxSizePerMessage")); }
			set { SetAttribute("maxSizePerMessage", NamespaceUri, value.ToString()); }
		}

		public int MaxSlidesPerMessage
		{
			get { return Int32.Parse(GetAttribute("maxSlidesPerMessage")); }
			set { SetAttribute("maxSlidesPerMessage", value.ToString()); }
		}

		public MmsSenderNode(OmsDocument ownerDocument)
			: base(TagName, NamespaceUri, ownerDocument)
		{
		}
	}
}
