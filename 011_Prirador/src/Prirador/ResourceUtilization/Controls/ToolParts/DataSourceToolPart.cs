/*
 * Editor part for the data source settings. It passes the web part's SiteName, ListId and
 * DataSourceConfig to DataSourceToolPartTemplate and, on apply, writes the template's values back.
 * Before its own initialisation it makes sure the page has an ASP.NET AJAX ScriptManager, which
 * partial-rendering controls such as UpdatePanel require.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.ResourceUtilization.Controls.ToolParts;

namespace Prirador.ResourceUtilization.Controls.ToolParts
{
    internal class DataSourceToolPart : SPEditorPart
    {
        private Dictionary<string, object> _props;
        private ToolPartTemplateBase _tpl;

        public DataSourceToolPart(string ID, string Title) : base(ID, Title)
        {
        }

        #region Properties
        public string DataSourceTemplateFile {
            get {
                return "DataSourceToolPartTemplate.ascx";
            }
        }

        /// <summary>
        /// Принимает значения свойств, передавая их в шаблон
        /// </summary>
        public virtual Dictionary<string, object> Properties {
            get {
                // Filled once from the web part being edited and cached for later reads.
                if (_props == null) {
                    ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;

                    _props = new Dictionary<string, object>();
                    _props.Add("SiteName", webPart.SiteName);
                    _props.Add("ListId", webPart.ListId);
                    _props.Add("DataSourceConfig", webPart.DataSourceConfig);
                }
                return _props;
            }
        }

        #endregion

        #region Methods
        public override bool ApplyChanges() {
            EnsureChildControls();

            ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;
            ToolPartTemplateBase addToolPart = ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;

            IDictionary<string, object> properties = addToolPart.Properties;

            // ToString throws if the template returns null for either key, so the template must
            // always supply SiteName and ListId.
            webPart.SiteName = properties["SiteName"].ToString();
            webPart.ListId = properties["ListId"].ToString();
            webPart.DataSourceConfig = (DataSourceConfig)properties["DataSourceConfig"];
            // On every apply, the stored config gets a new pseudo-random Version from a Random
            // seeded with the current millisecond.
            webPart.DataSourceConfig.Version = new Random(DateTime.Now.Millisecond).Next();
            return true;
        }

        protected override void OnInit(EventArgs e) {
            // Runs before base.OnInit, so the ScriptManager is in the form before the rest of
            // initialisation.
            EnsureUpdatePanelFixups();
            base.OnInit(e);
        }

        /// <summary>
        /// When using the UpdatePanel control from the Microsoft AJAX Extensions v1.0, certain elements must be in place for the control to work correctly.
        /// 
        /// Element 1: The ScriptManager or ScriptManagerProxy must be declared in the page, preferably on the master page.
        /// Element 2: That the updatepanel have the property ChildrenAsTriggers="false", cause we want ajaxified part but not UI
        /// </summary>
        private void EnsureUpdatePanelFixups() {
            // Nothing is added when the page already has a ScriptManager, or when the part sits
            // inside a WebPartPreview.
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            bool isInWebPartEditMode = this.Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview;
            if (scriptManager == null && !isInWebPartEditMode) {
                // Webpart instantiation logic
                // create new ScriptManager
                scriptManager = new ScriptManager();
                // The new manager enables partial rendering and script globalization and
                // localization. The startup script registered next uses AjaxBasePart's type and
                // the key "UpdatePanelFixup", so the page emits it once even if an AjaxBasePart
                // registers it as well.
                scriptManager.EnablePartialRendering = true;
                scriptManager.EnableScriptGlobalization = true;
                scriptManager.EnableScriptLocalization = true;
                // Add script to page to clear the _spOriginalFormAction variable
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);

                if (this.Page.Form != null) {
                    string onSubmitAtt = this.Page.Form.Attributes["onsubmit"];
                    // Rewrites the form's onsubmit to a plain call, so the wrapper still runs but
                    // its return value no longer decides whether the form submits.
                    if (!string.IsNullOrEmpty(onSubmitAtt) && onSubmitAtt == "return _spFormOnSubmitWrapper();")
                        this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    // Index 0 puts the ScriptManager ahead of every other control in the form.
                    // When the page has no form, the script is still registered but no manager is
                    // added.
                    this.Page.Form.Controls.AddAt(0, scriptManager);
                }
            }
        }

        public override void SyncChanges() {
            EnsureChildControls();
            ResourceUtilizationWebPart myWebPart = (ResourceUtilizationWebPart)this.WebPartToEdit;
        }
        #endregion

        #region Override Methods
        protected override void CreateChildControls() {
            base.CreateChildControls();
            _tpl = (ToolPartTemplateBase)this.Page.LoadControl(
                    string.Format("~/_controltemplates/15/Prirador.ResourceUtilization/{0}", this.DataSourceTemplateFile)
                    );
            _tpl.ID = "PropertiesTemplate";
            _tpl.LoadProperties(this.Properties);
            this.ControlPanel.Controls.Add(_tpl);
        }
        #endregion
    }
}
