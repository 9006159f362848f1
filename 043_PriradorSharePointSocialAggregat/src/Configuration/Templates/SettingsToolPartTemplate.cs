/*
 * Template for editing the feed XSLT, the CSS and the maximum display count. ToolPartBase hands it
 * the web part's values through LoadProperties before adding it to the page. CreateChildControls
 * then fills the editors, falling back to the layout files config.xslt and styles/feed.css when a
 * value is empty. Properties builds a new dictionary from the current editor texts on every read.
 * It leaves out the XSLT or CSS when it equals its layout file, so only customised text is kept.
 */
using System;
using System.Collections.Generic;
using Prirador.SharePoint.SocialAggregator.Configuration.Controls;
using Prirador.SharePoint.SocialAggregator.Helpers;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.SocialAggregator.Configuration.Templates
{
	public class SettingsToolPartTemplate : ToolPartTemplateBase
	{
		protected TextEditorControl DataSourceXslEditor;

		protected TextEditorControl DataSourceCssEditor;

		protected TextBox MaxDisplayCount;

		protected override void OnInit(EventArgs e)
		{
			InitializeTemplate();
			base.OnInit(e);
		}

		/// <summary>
		/// BindProperties reads loadedProperties, so LoadProperties must have run before child
		/// controls are created.
		/// </summary>
		protected override void CreateChildControls()
		{
			BindProperties();
			base.CreateChildControls();
		}

		internal override void RefreshControls()
		{
			base.RefreshControls();
		}

	    protected override void OnPreRender(EventArgs e)
		{
			PrepareRender();
			base.OnPreRender(e);
		}

		private void BindProperties()
		{
			string xslt = GetPropertyText("_globalxslt");
			if (string.IsNullOrEmpty(xslt))
			{
				xslt = WebHelper.GetLayoutFileAsString("config.xslt");
			}
			DataSourceXslEditor.Text = xslt;
			string css = GetPropertyText("_globalcss");
			if (string.IsNullOrEmpty(css))
			{
				css = WebHelper.GetLayoutFileAsString("styles/feed.css");
			}
			DataSourceCssEditor.Text = css;
			string maxDisplayCount = GetPropertyText("MaxDisplayCount");
			// The count arrives as a boxed int from ToolPartBase, so 10 shows as "10".
			MaxDisplayCount.Text = maxDisplayCount;
		}

		private void InitializeTemplate()
		{
		}

		private void PrepareRender()
		{
		}

		public override void LoadProperties(IDictionary<string, object> props)
		{
			// Keeps the caller's dictionary itself, not a copy, so later reads see whatever that
			// dictionary holds.
			loadedProperties = props;
		}

		public override IDictionary<string, object> Properties
		{
			get
			{
				// Each read reloads both layout files and reflects the editors as they are at that
				// moment.
				return CollectProperties();
			}
		}

		private IDictionary<string, object> CollectProperties()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			string defaultCss = WebHelper.GetLayoutFileAsString("styles/feed.css");
			// The comparison is exact and case-sensitive, so even a whitespace change counts as
			// customised and gets stored.
			if (!defaultCss.Equals(DataSourceCssEditor.Text))
			{
				result.Add("_globalcss", DataSourceCssEditor.Text);
			}
			string defaultXslt = WebHelper.GetLayoutFileAsString("config.xslt");
			if (!defaultXslt.Equals(DataSourceXslEditor.Text))
			{
				result.Add("_globalxslt", DataSourceXslEditor.Text);
			}
			result.Add("MaxDisplayCount", MaxDisplayCount.Text);
			return result;
		}

		/// <summary>
		/// A missing key or a null value gives an empty string, which BindProperties treats as "use
		/// the default".
		/// </summary>
		private string GetPropertyText(string key)
		{
			if (loadedProperties.ContainsKey(key))
			{
				object value = loadedProperties[key];
				if (value != null)
				{
					return value.ToString();
				}
			}
			return string.Empty;
		}

		private IDictionary<string, object> loadedProperties;
	}
}
