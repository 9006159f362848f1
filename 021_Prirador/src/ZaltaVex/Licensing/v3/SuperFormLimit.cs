/*
 * Base for limits that can show a form. It stores an optional custom form name as the customForm
 * attribute and keeps a per-license runtime flag telling whether the form has been shown.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal abstract class SuperFormLimit : Limit
	{
		private string customForm;
		public string CustomForm
		{
			get { return customForm; }
			set
			{
				okEdit();
				if (customForm != value)
				{
					customForm = value;
					onChanged("CustomForm");
				}
			}
		}

		[Browsable(false)]
		public bool FormShown
		{
			get
			{
				if (License == null)
					return false;
				// The flag lives in License.RuntimeState under UniqueId + ".FormShown" and is
				// never written to XML. Without a license it reads false and writes are dropped.
				object o = License.RuntimeState[UniqueId + ".FormShown"];
				return (o != null && (bool)o);
			}
			set
			{
				if (License != null)
					License.RuntimeState[UniqueId + ".FormShown"] = value;
			}
		}

		protected override bool WriteXml(XmlWriter writer, RetryPolicy workingLicenseCache)
		{
			// The attribute is omitted when null, and ReadXml sets the field back to null when the
			// attribute is absent.
			if (customForm != null)
				writer.WriteAttributeString("customForm", customForm);
			return true;
		}

		protected override bool ReadXml(XmlReader reader)
		{
			customForm = reader.GetAttribute("customForm");
			return true;
		}
	}
}
