/*
 * Shared base for the alert web part's tool parts. It loads a user control template named by the
 * subclass, feeds it a dictionary of the selected web part's current settings, and can wrap it in
 * collapsible header markup. Properties are read from the web part once and cached. ApplyChanges
 * drops that cache, reloads the template so it shows the values just saved, and flags OnPreRender
 * to let the template rebuild its controls. OnPreRender fills the header with the client ID and a
 * localized title, or localizes the tool part's own Title when no header is shown.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Alert.Templates;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Alert {
    internal abstract class AlertToolPartBase : Microsoft.SharePoint.WebPartPages.ToolPart {
        /// <summary>
        /// This is a cached snapshot of the web part's settings. It is null until first read and is
        /// reset by ApplyChanges.
        /// </summary>
        private Dictionary<string, object> _Props;
        private AlertToolPartTemplateBase _ToolPartTemplateControl;
        private bool _DisplayPlusMinus = true;
        /// <summary>
        /// ApplyChanges sets this so that the next OnPreRender asks the template to ensure its
        /// controls.
        /// </summary>
        private bool _needToEnsureControls;

        public abstract string TemplateName {
            get;
        }

        public virtual Dictionary<string, object> Properties {
            get {
                // The dictionary is built from the selected web part on first access. The keys
                // Localization, SiteGroups and ShowAllAlerts are the ones templates and
                // AlertSettingsToolPart read back.
                if( _Props == null ) {
                    var alertWebPart = (PriradorAlert)this.ParentToolPane.SelectedWebPart;

                    _Props = new Dictionary<string,object>();
                    _Props.Add("Localization", alertWebPart.Localization);
                    _Props.Add("SiteGroups", alertWebPart.SiteGroups);
                    _Props.Add("ShowAllAlerts", alertWebPart.ShowAllAlerts);
                }

                return _Props;
            }
        }

        public bool DisplayPlusMinus {
            get { return _DisplayPlusMinus; }
            set { _DisplayPlusMinus = value; }
        }

        public string Localization {
            get {
                return ((PriradorAlert)this.ParentToolPane.SelectedWebPart).Localization;                    
            }
        }

        protected override void OnPreRender(EventArgs e) {
            if( this._needToEnsureControls ) {
                var ctl = (AlertToolPartTemplateBase)this.FindControl("PropertiesTemplate");
                
                if( ctl != null ) {
                    ctl.EnsureControls();
                }
            }

            var literal = (Literal)this.FindControl("litBeginHtml");

            if (literal != null) {
                literal.Text = @"
	<div>
	<table cellspacing=""0"" cellpadding=""0"" border=""0"" style=""width:0px; width:100%;border-Expand:Expand;"">
	 <tr>
	  <td>
				<div class=""UserSectionTitle""><a id=""{0}_DataSourceCategory_IMAGEANCHOR"" TabIndex=""0"" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
					style='cursor:hand' 
					onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
					title=""Expand category: {{0}}"">&nbsp;<img id=""{0}_DataSourceCategory_IMAGE"" alt=""Expand category: {{0}}"" border=""0"" src=""/_layouts/images/TPMax2.gif"" /> 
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

                // The markup is formatted twice. This pass puts the client ID into each {0} and
                // turns every {{0}} into {0}, so that the second pass can insert the title. With a
                // ClientID of tp1, {0}_DataSourceCategory becomes tp1_DataSourceCategory, and
                // 'Expand category: {{0}}' becomes 'Expand category: {0}'.
                literal.Text = String.Format(literal.Text, this.ClientID);
                var title = String.Empty;                                

                // The title stays empty unless the template control was created in this request.
                if(!String.IsNullOrEmpty(this.Title) && _ToolPartTemplateControl != null) {
                    title = PriradorHelper.GetResourceString(Page, Localization, this.Title);
                }

                literal.Text = String.Format(literal.Text, title);
            }else
            {
                // Without the header literal the standard chrome shows the title, so the title is
                // localized in place instead.
                if (!String.IsNullOrEmpty(this.Title) && _ToolPartTemplateControl != null)
                {
                    this.Title = PriradorHelper.GetResourceString(Page, Localization, this.Title);
                }
            }
            base.OnPreRender(e);
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();

            var beginLiteral = new Literal();
            beginLiteral.ID = "litBeginHtml";

            var endLiteral = new Literal();

            endLiteral.Text = @"
    </table>
</div>";
            
            // The begin literal opens a div and a table that the end literal closes, so both are
            // added together under the same flag, around the template.
            if (this.DisplayPlusMinus) {
                this.Controls.Add(beginLiteral);
            }
            
            _ToolPartTemplateControl = (AlertToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/Prirador.Alert/{0}", this.TemplateName));
            _ToolPartTemplateControl.ID = "PropertiesTemplate";            
            // The template receives its starting values before it joins the control tree.
            _ToolPartTemplateControl.LoadProperties(this.Properties);
            
            this.Controls.Add(_ToolPartTemplateControl);
            
            if( this.DisplayPlusMinus ) {
                this.Controls.Add(endLiteral);
            }
        }

        public override void ApplyChanges() {
            var templateControl = this.FindControl("PropertiesTemplate") as AlertToolPartTemplateBase;

            if (templateControl != null) {
                // Clearing the cache makes Properties read the web part again, which picks up
                // values a subclass wrote before calling this.
                _Props = null;
                templateControl.LoadProperties(this.Properties);
                this._needToEnsureControls = true;
            }

            base.ApplyChanges();
        }
    }

    
}
