/*
 * Editor part that loads TimescaleSettingsToolPartTemplate.ascx into ControlPanel under the ID
 * "PropertiesTemplate" and gives it an empty properties dictionary. ApplyChanges reads the
 * template's Properties, writes none of them to the web part and returns true. SyncChanges only
 * makes sure the template is created.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.ResourceUtilization.Controls.ToolParts;

namespace Prirador.ResourceUtilization.Controls.ToolParts
{
    internal class TimescaleSettingsToolPart : SPEditorPart
    {
        private System.Collections.Generic.Dictionary<string, object> _props;
        private ToolPartTemplateBase _tpl;

        public TimescaleSettingsToolPart(string ID, string Title) : base(ID, Title)
        {
        }



        #region Properties
        public string TimescaleSettingsTemplateFile {
            get {
                return "TimescaleSettingsToolPartTemplate.ascx";
            }
        }

        /// <summary>
        /// Принимает значения свойств, передавая их в шаблон
        /// </summary>
        public virtual Dictionary<string, object> Properties {
            get {
                // Created once and never filled, so the template's LoadProperties receives an
                // empty dictionary.
                if (_props == null) {
                    ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;

                    _props = new System.Collections.Generic.Dictionary<string, object>();

                }
                return _props;
            }
        }

        #endregion

        #region Methods
        public override bool ApplyChanges() { 
            // Makes sure the template exists before FindControl. If it is not found, reading
            // Properties on the null result throws.
            EnsureChildControls();

            ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;
            ToolPartTemplateBase addToolPart = ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;

            IDictionary<string, object> properties = addToolPart.Properties;

            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            ResourceUtilizationWebPart myWebPart = (ResourceUtilizationWebPart)this.WebPartToEdit;
        }
        #endregion

        #region Override Methods
        protected override void CreateChildControls() {
            base.CreateChildControls();
            _tpl = (ToolPartTemplateBase)this.Page.LoadControl(
                    string.Format("~/_controltemplates/15/Prirador.ResourceUtilization/{0}", this.TimescaleSettingsTemplateFile)
                    );
            // Uses the same ID as the other settings parts; ApplyChanges relies on it to find the
            // template.
            _tpl.ID = "PropertiesTemplate";
            _tpl.LoadProperties(this.Properties);
            this.ControlPanel.Controls.Add(_tpl);
        }
        #endregion
    }
}
