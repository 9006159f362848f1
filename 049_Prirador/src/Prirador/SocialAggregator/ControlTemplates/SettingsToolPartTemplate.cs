/*
 * Edits a tool part's settings: a global XSLT, a global CSS and a maximum display count.
 * LoadProperties stores the incoming dictionary. CreateChildControls then fills the three inputs
 * from it, using the layout files config.xslt and styles/feed.css when a stylesheet entry is
 * absent or empty. The Properties getter reads the inputs back and writes a stylesheet only when
 * it differs from its layout file, so an unchanged default is not saved and keeps following the
 * file.
 */
using System;
using Prirador.SocialAggregator.Configuration.Controls;
using Prirador.SocialAggregator.Configuration.Templates;
using Prirador.SocialAggregator.Helpers;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Prirador.SocialAggregator.ControlTemplates
{

	public class SettingsToolPartTemplate : ToolPartTemplateBase
	{
		
		protected TextEditorControl DataSourceXslEditor;
		protected TextEditorControl DataSourceCssEditor;
		protected TextBox MaxDisplayCount;
		protected Literal Literal1;
		protected Literal Literal2;
		protected RangeValidator RangeValidator1;
		protected Literal XslEditorLabel2;
		protected Literal DataSourceXslEditorHelp;
		protected Literal Literal12;
		protected Literal Literal22;
		
		protected override void OnInit(EventArgs e)
		{
			InitializeControl();
			base.OnInit(e);
		}

		/// <summary>
		/// Set by LoadProperties and read by GetProperty; it must be assigned before
		/// CreateChildControls runs, since GetProperty looks keys up in it.
		/// </summary>
		IDictionary<string, object> dict;

		protected override void CreateChildControls()
		{
			SetParameters();
			base.CreateChildControls();
		}

		internal override void RecreateChildControls()
		{
			base.RecreateChildControls();
		}

		void SetParameters()
		{
			var src = GetProperty("_globalxslt");
			if (string.IsNullOrEmpty(src))
			{
				src = WebHelper.GetLayoutFileAsString("config.xslt");
			}
			DataSourceXslEditor.Text = src;
			var css = GetProperty("_globalcss");
			if (string.IsNullOrEmpty(css))
			{
				css = WebHelper.GetLayoutFileAsString("styles/feed.css");
			}
			DataSourceCssEditor.Text = css;

			
			// MaxDisplayCount has no fallback, so a missing or null entry shows as an empty text
			// box.
			var r = GetProperty("MaxDisplayCount");
			
			MaxDisplayCount.Text = r;
		}


		protected override void OnPreRender(EventArgs e)
		{
			UpdateControl();
			base.OnPreRender(e);
		}
		
		public override void LoadProperties(IDictionary<string, object> props)
		{
			dict = props;
		}

		public override IDictionary<string, object> Properties
		{
			get { return GetProperties(); }
		}

		IDictionary<string, object> GetProperties()
		{
			var h = new Dictionary<string, object>();
			var css = WebHelper.GetLayoutFileAsString("styles/feed.css");
			if (!css.Equals(DataSourceCssEditor.Text))
			{
				h.Add("_globalcss", DataSourceCssEditor.Text);
			}

			var xslt = WebHelper.GetLayoutFileAsString("config.xslt");
			if (!xslt.Equals(DataSourceXslEditor.Text))
			{
				h.Add("_globalxslt", DataSourceXslEditor.Text);
			}
			
			// Always written, even when empty, unlike the two stylesheets above.
			h.Add("MaxDisplayCount", MaxDisplayCount.Text);
			
			return h;
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			InitializeControl();
		}

		void InitializeControl()
		{
		}

		void UpdateControl()
		{
		}


		/// <summary>
		/// Returns the value's ToString, or an empty string when the key is missing or maps to
		/// null.
		/// </summary>
		string GetProperty(string name)
		{
			if (dict.ContainsKey(name))
			{
				var val = dict[name];
				if (val != null)
				{
					return val.ToString();
				}
			}

			return string.Empty;
		}
	}
}
