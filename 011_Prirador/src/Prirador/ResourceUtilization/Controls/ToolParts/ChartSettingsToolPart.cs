/*
 * Editor part for chart display settings. Properties hands the edited web part's ViewConfig to
 * ChartSettingsToolPartTemplate, which fills its controls from it. ApplyChanges reads the
 * template's Properties, which builds a new ViewConfig from the controls, and stores that object
 * on the web part.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.ResourceUtilization.Controls.ToolParts;

namespace Prirador.ResourceUtilization.Controls.ToolParts
{
    internal class ChartSettingsToolPart : SPEditorPart
    {
        private Dictionary<string, object> _props;
        private ToolPartTemplateBase _tpl;

        public ChartSettingsToolPart(string ID, string Title) : base(ID, Title)
        {
        }

        #region Properties
        public string ChartSettingsTemplateFile {
            get {
                return "ChartSettingsToolPartTemplate.ascx";
            }
        }

        /// <summary>
        /// Принимает значения свойств, передавая их в шаблон
        /// </summary>
        public virtual Dictionary<string, object> Properties {
            get {
                // Built once and cached, so the template always sees the ViewConfig that was
                // current when this was first read.
                if (_props == null) {
                    ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;

                    _props = new System.Collections.Generic.Dictionary<string, object>();
                    _props.Add("ViewConfig", webPart.ViewConfig);
                }
                return _props;
            }
        }

        #endregion

        #region Methods
        public override bool ApplyChanges() {
            // Makes sure the template has been loaded and added before FindControl searches for it
            // by ID. Without a match the "as" cast gives null, and reading Properties throws.
            EnsureChildControls();

            ResourceUtilizationWebPart webPart = (ResourceUtilizationWebPart)this.WebPartToEdit;
            ToolPartTemplateBase addToolPart = ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;

            IDictionary<string, object> properties = addToolPart.Properties;

            // Replaces the web part's ViewConfig with the newly built object rather than changing
            // the one passed to the template.
            webPart.ViewConfig = (ViewConfig)properties["ViewConfig"];
            return true;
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
                    string.Format("~/_controltemplates/15/Prirador.ResourceUtilization/{0}", this.ChartSettingsTemplateFile)
                    );
            _tpl.ID = "PropertiesTemplate";
            _tpl.LoadProperties(this.Properties);
            this.ControlPanel.Controls.Add(_tpl);
        }
        #endregion
    }
}
