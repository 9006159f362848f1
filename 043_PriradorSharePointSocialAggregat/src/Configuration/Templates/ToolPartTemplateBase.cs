/*
 * Base class for tool-part templates. It offers serialisation helpers built on LosFormatter with
 * MAC checking under a fixed modifier, and virtual Properties and LoadProperties that derived
 * templates override to exchange values with ToolPartBase. It also has a filter for which
 * SharePoint field types to offer and RefreshControls, which rebuilds the child controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using System.Web.UI;

namespace Prirador.SharePoint.SocialAggregator.Configuration.Templates
{
	public class ToolPartTemplateBase : LicenseControlBase
	{
		private const string MacKeyModifier = "ToolPartTemplateBase";

		public string SerializeData(object data)
		{
			// DeserializeData uses the same MAC modifier, so strings from SerializeData
			// round-trip, while a string produced under another modifier fails MAC validation.
			LosFormatter formatter = new LosFormatter(true, MacKeyModifier);

			StringWriter writer = new StringWriter();
			formatter.Serialize(writer, data);
			return writer.ToString();
		}

		public object DeserializeData(string data)
		{
			LosFormatter formatter = new LosFormatter(true, MacKeyModifier);
			object result = formatter.Deserialize(data);
			return result;
		}

		public void Page_Load(object sender, EventArgs e)
		{
		}

		public virtual IDictionary<string, object> Properties
		{
			get
			{
				// The base returns null, so a template whose tool part reads Properties in
				// ApplyChanges has to override this.
				return null;
			}
		}

		public virtual void LoadProperties(IDictionary<string, object> props)
		{
		}

		[CLSCompliant(false)]
		public bool ShowField(SPField field)
		{
			// Only these twelve types qualify, and even then only when the field is not hidden.
			if (field.Type == SPFieldType.Counter || field.Type == SPFieldType.DateTime || field.Type == SPFieldType.Text || field.Type == SPFieldType.URL || field.Type == SPFieldType.User || field.Type == SPFieldType.Note || field.Type == SPFieldType.AllDayEvent || field.Type == SPFieldType.Calculated || field.Type == SPFieldType.Number || field.Type == SPFieldType.Choice || field.Type == SPFieldType.Lookup || field.Type == SPFieldType.File)
			{
				if (!field.Hidden)
				{
					return true;
				}
			}
			return false;
		}

		internal virtual void RefreshControls()
		{
			// Calls CreateChildControls directly, so a derived template rebinds, for example
			// re-filling its editors from the properties most recently loaded.
			CreateChildControls();
		}
	}
}
