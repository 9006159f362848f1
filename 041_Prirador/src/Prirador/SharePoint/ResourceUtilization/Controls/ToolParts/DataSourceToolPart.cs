/*
 * Editor part that lets a user edit a ResourceUtilizationWebPart's site, list and data source
 * settings through a user control loaded from the control templates folder. CreateChildControls
 * loads the control, names it PropertiesTemplate and hands it a dictionary copied from the web
 * part; ApplyChanges finds that control again by ID and writes its values back. OnInit first makes
 * sure a ScriptManager exists so partial-page rendering works inside the tool pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts {
    internal class DataSourceToolPart : SPEditorPart {
        #region Properties
        Dictionary<string, object> _properties;

        public DataSourceToolPart( string id, string title ) : base( id, title ) {
        }

        public string TemplateFileName { get { return "DataSourceToolPartTemplate.ascx"; } }
        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public virtual Dictionary<string, object> Properties {
            get {
                // Built once per instance and cached, so later reads return the same dictionary;
                // the three keys here are the ones ApplyChanges reads back from the template.
                if( _properties == null ) {
                    var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
                    _properties = new Dictionary<string, object>();
                    _properties.Add( "SiteName", webPart.SiteName );
                    _properties.Add( "ListId", webPart.ListId );
                    _properties.Add( "DataSourceConfig", webPart.DataSourceConfig );
                }
                return _properties;
            }
        }
        #endregion
        /// <summary>
        /// This method is invoked when the user clicks OK or Apply from the tool pane. 
        /// </summary>
        public override bool ApplyChanges() {
            // Ensures the template has been created and added under the ID that FindControl looks
            // for next.
            EnsureChildControls();
            var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
            var template = ControlPanel.FindControl( "PropertiesTemplate" ) as ToolPartTemplateBase;
            var props = template.Properties;
            // The template's values must hold SiteName and ListId as non-null objects, or ToString
            // throws.
            webPart.SiteName = props["SiteName"].ToString();
            webPart.ListId = props["ListId"].ToString();
            webPart.DataSourceConfig = (DataSourceConfig)props["DataSourceConfig"];
            // Each apply assigns a fresh non-negative Version from a Random seeded with the
            // current millisecond, a seed between 0 and 999.
            webPart.DataSourceConfig.Version = new Random( DateTime.Now.Millisecond ).Next();
            return true;
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();
            var loader = (ToolPartTemplateBase)Page.LoadControl( string.Format( "~/_controltemplates/Prirador.ResourceUtilization/{0}", TemplateFileName ) );
            loader.ID = "PropertiesTemplate";
            loader.LoadProperties( Properties );
            ControlPanel.Controls.Add( loader );
        }

        protected override void OnInit( EventArgs e ) {
            EnsureUpdatePanelFixups();
            base.OnInit( e );
        }

        private void EnsureUpdatePanelFixups() {
            // Only when the page has no ScriptManager and the part is not inside a WebPartPreview
            // does it add one; the startup script records the form's action and sets the flag that
            // suppresses the form's submit wrapper.
            var scriptManager = ScriptManager.GetCurrent(Page);
            bool isxFrame = (Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview);
            if (scriptManager == null && !isxFrame) {
                scriptManager = new ScriptManager();
                scriptManager.EnablePartialRendering = true;
                scriptManager.EnableScriptGlobalization = true;
                scriptManager.EnableScriptLocalization = true;
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);
                if (Page.Form != null) {
                    string onFormSubmitAttributeValue = Page.Form.Attributes["onsubmit"];
                    // Dropping the return means the wrapper's result can no longer cancel the
                    // submit; inserting at index 0 puts the ScriptManager ahead of the other form
                    // controls.
                    if (!string.IsNullOrEmpty(onFormSubmitAttributeValue) && (onFormSubmitAttributeValue == "return _spFormOnSubmitWrapper();"))
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }
                    Page.Form.Controls.AddAt(0, scriptManager);
                }
            }
        }

        public override void SyncChanges() {
            EnsureChildControls();
            var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
        }
    }
}
