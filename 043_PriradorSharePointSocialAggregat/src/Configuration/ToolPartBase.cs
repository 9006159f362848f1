/*
 * Abstract SharePoint tool part that loads an .ascx template named by TemplateName and optionally
 * wraps it in collapsible category markup. It passes the web part's settings to the template
 * through a dictionary. Properties snapshots the selected web part's values once and caches them.
 * Derived ApplyChanges methods write the template's values into the web part and then call the
 * base ApplyChanges. The base discards the snapshot, reloads the template from the updated web
 * part and sets changesApplied, so OnPreRender rebuilds the template's controls to show the saved
 * values.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.SocialAggregator.Configuration.Templates;
using Prirador.SharePoint.SocialAggregator.Helpers;

namespace Prirador.SharePoint.SocialAggregator.Configuration
{
	internal abstract class ToolPartBase : Microsoft.SharePoint.WebPartPages.ToolPart
	{
		private Dictionary<string, object> properties;

		private ToolPartTemplateBase template;

		/// <summary>
		/// Set in ApplyChanges and read in OnPreRender of the same request.
		/// </summary>
		private bool changesApplied = false;

		public abstract string TemplateName
		{
			get;
		}

		/// <summary>
		/// Each value appears under two keys, with _globalxslt and ConfigXsl holding the same text;
		/// the settings template reads the underscore keys.
		/// </summary>
		public virtual Dictionary<string, object> Properties
		{
			get
			{
				if (properties == null)
				{
					// The cast requires the selected web part to be a SocialAggregatorWebPart.
					SocialAggregatorWebPart webPart = (SocialAggregatorWebPart)base.ParentToolPane.SelectedWebPart;
					properties = new Dictionary<string, object>();
					properties.Add("FeedDataSources", webPart.DataSources);
					properties.Add("MaxDisplayCount", webPart.MaxDisplayCount);
					properties.Add("_globalxslt", webPart.ConfigXsl);
					properties.Add("_globalcss", webPart.ConfigCss);
					properties.Add("ConfigCss", webPart.ConfigCss);
					properties.Add("ConfigXsl", webPart.ConfigXsl);
				}
				return properties;
			}
		}

		public bool WrapperEnabled
		{
			get
			{
				return wrapperEnabled;
			}
			set
			{
				wrapperEnabled = value;
			}
		}

		private bool wrapperEnabled = true;

		protected override void OnPreRender(EventArgs e)
		{
			ToolPartTemplateBase propertiesTemplate;
			if (changesApplied)
			{
				propertiesTemplate = (ToolPartTemplateBase)FindControl("PropertiesTemplate");
				if (propertiesTemplate != null)
				{
					propertiesTemplate.RefreshControls();
				}
			}
			Literal beginHtml = (Literal)FindControl("litBeginHtml");
			if (beginHtml != null)
			{
				// Uses two format passes: "{0}" takes the ClientID and "{{0}}" survives the first
				// pass as "{0}" for the title. With ClientID "tp1" the category div becomes
				// "tp1_DataSourceCategory", and it starts hidden.
				beginHtml.Text = "\r\n\t<div>\r\n\t<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"width:0px; width:100%;border-Expand:Expand;\">\r\n\t <tr>\r\n\t  <td>\r\n\t\t\t\t<div class=\"UserSectionTitle\"><a id=\"{0}_DataSourceCategory_IMAGEANCHOR\" TabIndex=\"0\" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\tstyle='cursor:hand' \r\n\t\t\t\t\tonclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\ttitle=\"Expand category: {{0}}\">&nbsp;<img id=\"{0}_DataSourceCategory_IMAGE\" alt=\"Expand category: {{0}}\" border=\"0\" src=\"/_layouts/images/TPMax2.gif\" /> \r\n\t\t\t\t\t</a>\r\n\t\t\t\t\t<a TabIndex=\"-1\" \r\n\t\t\t\t\t\tonkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\t\tid=\"{0}_DataSourceCategory_ANCHOR\" \r\n\t\t\t\t\t\tstyle='cursor:hand' \r\n\t\t\t\t\t\tonclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\t\ttitle=\"Expand category: {{0}}\">&nbsp;&nbsp;{{0}}</a>\r\n\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t</tr>\r\n\t</table>\r\n\t<div id=\"{0}_DataSourceCategory\" style=\"display:none;\">\r\n\t\t<table cellspacing=\"0\" border=\"0\" style=\"border-width:0px;width:100%;border-Expand:Expand;\">";
				beginHtml.Text = string.Format(beginHtml.Text, ClientID);
				string title = string.Empty;
				// The title is looked up in resources only once the template exists; otherwise the
				// header shows an empty title.
				if (!string.IsNullOrEmpty(Title) && template != null)
				{
					title = ResourceHelper.GetResourceString(Title);
				}
				beginHtml.Text = string.Format(beginHtml.Text, title);
			}
			else if (!string.IsNullOrEmpty(Title) && template != null)
			{
				// Without the wrapper, the Title property itself is replaced by its resource
				// string.
				Title = ResourceHelper.GetResourceString(Title);
			}
			base.OnPreRender(e);
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
		    Literal beginHtml = new Literal();
			beginHtml.ID = "litBeginHtml";
			Literal endHtml = new Literal();
			// Closes the table and div opened by the begin markup; both are added only when the
			// wrapper is enabled, so the tags stay balanced.
			endHtml.Text = "\r\n    </table>\r\n</div>";
			if (WrapperEnabled)
			{
				Controls.Add(beginHtml);
			}
			// WrapperEnabled has to be set before this runs, which is why SettingsToolPart sets it
			// in its constructor.
			template = (ToolPartTemplateBase)Page.LoadControl(string.Format("~/_controltemplates/Prirador.SocialAggregator/{0}", TemplateName));
			template.ID = "PropertiesTemplate";
			// Properties are loaded before the template joins the control tree, so its OnInit and
			// CreateChildControls already see the values.
			template.LoadProperties(Properties);
			Controls.Add(template);
			if (WrapperEnabled)
			{
				Controls.Add(endHtml);
			}
		}

		public override void ApplyChanges()
		{
			ToolPartTemplateBase propertiesTemplate = FindControl("PropertiesTemplate") as ToolPartTemplateBase;
			if (propertiesTemplate != null)
			{
				// Clearing the cache makes Properties re-read the web part and pick up the values
				// the derived ApplyChanges just assigned.
				properties = null;
				propertiesTemplate.LoadProperties(Properties);
				changesApplied = true;
			}
			try
			{
				base.ApplyChanges();
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
