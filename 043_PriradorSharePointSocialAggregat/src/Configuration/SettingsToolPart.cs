/*
 * Tool part that hosts SettingsToolPartTemplate.ascx without the collapsible wrapper markup.
 * ApplyChanges copies the maximum display count, XSLT and CSS from the template into the web part,
 * and then the base class reloads the template from the updated values. SyncChanges refreshes the
 * web part and CancelChanges does nothing.
 */
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.SocialAggregator.Configuration
{
	internal class SettingsToolPart : ToolPartBase
	{
		public SettingsToolPart()
		{
			WrapperEnabled = false;
		}

		public override string TemplateName
		{
			get
			{
				return "SettingsToolPartTemplate.ascx";
			}
		}

		public override void ApplyChanges()
		{
			SocialAggregatorWebPart webPart = (SocialAggregatorWebPart)base.ParentToolPane.SelectedWebPart;
			Prirador.SharePoint.SocialAggregator.Configuration.Templates.ToolPartTemplateBase template = FindControl("PropertiesTemplate") as Prirador.SharePoint.SocialAggregator.Configuration.Templates.ToolPartTemplateBase;
			int maxDisplayCount;
			// Text that does not parse, such as "abc" or an empty box, leaves the web part's
			// previous count in place.
			if (int.TryParse(template.Properties["MaxDisplayCount"].ToString(), out maxDisplayCount))
			{
				webPart.MaxDisplayCount = maxDisplayCount;
			}
			// The template omits this key when the editor text equals the default layout file, so
			// an empty string is stored, and BindProperties reads an empty value back as a cue to
			// show that default again.
			if (template.Properties.ContainsKey("_globalxslt"))
			{
				webPart.ConfigXsl = template.Properties["_globalxslt"].ToString();
			}
			else
			{
				webPart.ConfigXsl = string.Empty;
			}
			if (template.Properties.ContainsKey("_globalcss"))
			{
				webPart.ConfigCss = template.Properties["_globalcss"].ToString();
			}
			else
			{
				webPart.ConfigCss = string.Empty;
			}
			base.ApplyChanges();
		}

		public override void SyncChanges()
		{
			this.EnsureChildControls();
			SocialAggregatorWebPart webPart = base.WebPartToEdit as SocialAggregatorWebPart;
			if (webPart == null)
			{
				return;
			}
			webPart.Refresh();
		}

		public override void CancelChanges()
		{
		}
	}
}
