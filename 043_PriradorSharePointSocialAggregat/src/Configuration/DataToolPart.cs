/*
 * Tool part that hosts DataToolPartTemplate.ascx for editing the web part's feed data sources.
 * ApplyChanges copies the template's "FeedDataSources" value into the web part before the base
 * class reloads the template. SyncChanges ensures the child controls exist and refreshes the web
 * part; cancelling does nothing.
 */
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.SocialAggregator.Configuration
{
	internal class DataToolPart : ToolPartBase
	{
		public DataToolPart()
		{
			base.UseDefaultStyles = true;
			base.AllowMinimize = true;
			ChromeType = PartChromeType.None;
		}

		public override string TemplateName
		{
			get
			{
				return "DataToolPartTemplate.ascx";
			}
		}

		public override void ApplyChanges()
		{
			SocialAggregatorWebPart webPart = (SocialAggregatorWebPart)base.ParentToolPane.SelectedWebPart;
			Prirador.SharePoint.SocialAggregator.Configuration.Templates.ToolPartTemplateBase template = FindControl("PropertiesTemplate") as Prirador.SharePoint.SocialAggregator.Configuration.Templates.ToolPartTemplateBase;
			// Depends on CreateChildControls having added the template under the ID
			// "PropertiesTemplate" and on its Properties holding a FeedDataSources under this key.
			webPart.DataSources = (Prirador.SharePoint.SocialAggregator.Dto.FeedDataSources)template.Properties["FeedDataSources"];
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
