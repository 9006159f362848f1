/*
 * Base for the social aggregator tool parts. It loads the .ascx template named by TemplateName,
 * gives it a property dictionary built from the selected SocialAggregatorWebPart, and optionally
 * wraps it in a collapsible category header and footer. The order on apply is that the subclass
 * first writes the template values to the web part, then this ApplyChanges drops the cached
 * dictionary, reloads the template from the web part and flags the template so that OnPreRender
 * rebuilds its controls with the new values.
 */
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Prirador.SocialAggregator.Configuration.Templates;
using Prirador.SocialAggregator.Helpers;

namespace Prirador.SocialAggregator.Configuration
{
    internal abstract class ToolPartBase : ToolPart
    {
        #region Fields

        /// <summary>
        /// Cached until ApplyChanges clears it; the next read rebuilds it from the web part.
        /// </summary>
        private Dictionary<string, object> _properties;
        private ToolPartTemplateBase _templateControl;
        /// <summary>
        /// Set after an apply so that OnPreRender rebuilds the template's child controls.
        /// </summary>
        private bool _propertiesCreated;
        private bool _includeEndHtml = true;

        #endregion

        #region Properties

        public abstract string TemplateName { get; }

        /// <summary>
        /// Both the global and config XSLT keys take wp.ConfigXsl, and both CSS keys take
        /// wp.ConfigCss. The dictionary is read from the web part once and then cached, so later
        /// web part changes only show after ApplyChanges resets it.
        /// </summary>
        public virtual Dictionary<string, object> Properties
        {
            get
            {
                if (this._properties == null)
                {
                    var wp = (SocialAggregatorWebPart)this.ParentToolPane.SelectedWebPart;
                    this._properties = new Dictionary<string, object>
                                           {
                                               { Constants.FeedDataSourcesProperty, wp.DataSources },
                                               { Constants.MaxDisplayCountProperty, wp.MaxDisplayCount },
                                               { Constants.GlobalXsltProperty, wp.ConfigXsl },
                                               { Constants.GlobalCssProperty, wp.ConfigCss },
                                               { Constants.ConfigCssProperty, wp.ConfigCss },
                                               { Constants.ConfigXslProperty, wp.ConfigXsl }
                                           };
                }
                return this._properties;
            }
        }

        public bool IncludeEndHtml
        {
            get { return this._includeEndHtml; }
            set { this._includeEndHtml = value; }
        }

        #endregion

        #region Overrides of ToolPart

        protected override void OnPreRender(EventArgs e)
        {
            // The template's child controls were built from the earlier values. Rebuilding them
            // here writes the reloaded properties into its controls before rendering.
            if (this._propertiesCreated)
            {
                var tpt = (ToolPartTemplateBase)this.FindControl("PropertiesTemplate");

                if (tpt != null)
                {
                    tpt.RecreateChildControls();
                }
            }

            // The header is only present when IncludeEndHtml is true, because CreateChildControls
            // adds litBeginHtml only then.
            var literal = (Literal)this.FindControl("litBeginHtml");
            if (literal != null)
            {
                literal.Text = @"
	<div>
	<table cellspacing=""0"" cellpadding=""0"" border=""0"" style=""width:0px; width:100%;border-Expand:Expand;"">
	 <tr>
	  <td>
				<div class=""UserSectionTitle""><a id=""{0}_DataSourceCategory_IMAGEANCHOR"" TabIndex=""0"" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
					style='cursor:hand' 
					onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
					title=""Expand category: {{0}}"">&nbsp;<img id=""{0}_DataSourceCategory_IMAGE"" alt=""Expand category: {{0}}"" border=""0"" src=""/_layouts/15/images/TPMax2.gif"" /> 
					</a>
					<a TabIndex=""-1"" 
						onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
						id=""{0}_DataSourceCategory_ANCHOR"" 
						style='cursor:hand' 
						onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
						title=""Expand category: {{0}}"">&nbsp;&nbsp;{{0}}</a>
				</div>
			</td>
		</tr>
	</table>
	<div id=""{0}_DataSourceCategory"" style=""display:none;"">
		<table cellspacing=""0"" border=""0"" style=""border-width:0px;width:100%;border-Expand:Expand;"">";

                // The first Format puts the ClientID in place of {0} and turns each {{0}} into
                // {0}. The second Format then inserts the title. For example, with ClientID "tp1"
                // and title "Settings", the result has the id "tp1_DataSourceCategory" and the
                // text "Expand category: Settings".
                literal.Text = string.Format(literal.Text, this.ClientID);
                string displayTitle = string.Empty;
                // The title stays empty unless one is set and the template has been loaded, which
                // leaves "Expand category: " with no name.
                if (!string.IsNullOrEmpty(this.Title) && this._templateControl != null)
                {
                    // The web part gives the title already localized (GetToolParts): a second lookup would wrap it as an unknown key.
                    displayTitle = this.Title;
                }
                literal.Text = string.Format(literal.Text, displayTitle);
            }
            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            var literal = new Literal
                              {
                                  ID = "litBeginHtml"
                              };

            var footer = new Literal();

            footer.Text = @"
    </table>
</div>";

            // The header and footer are added together on either side of the template, so the
            // footer's closing table and div match the header's opening tags.
            if (this.IncludeEndHtml)
            {
                this.Controls.Add(literal);
            }

            // The loaded .ascx must inherit ToolPartTemplateBase, or this cast throws an
            // InvalidCastException.
            this._templateControl = (ToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/15/Prirador.SocialAggregator/{0}", this.TemplateName));

            // Subclasses and OnPreRender find the template by this fixed ID.
            this._templateControl.ID = "PropertiesTemplate";
            // Reading Properties here needs ParentToolPane.SelectedWebPart to already be a
            // SocialAggregatorWebPart when child controls are created.
            this._templateControl.LoadProperties(this.Properties);

            this.Controls.Add(_templateControl);

            if (this.IncludeEndHtml)
            {
                this.Controls.Add(footer);
            }
        }

        public override void ApplyChanges()
        {
            var templateControl = this.FindControl("PropertiesTemplate") as ToolPartTemplateBase;

            if (templateControl != null)
            {
                // Clearing the cache before the read makes Properties rebuild from the web part,
                // which the subclass has already updated.
                this._properties = null;
                templateControl.LoadProperties(this.Properties);
                this._propertiesCreated = true;
            }

            try
            {
                base.ApplyChanges();
            }
            catch(Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
