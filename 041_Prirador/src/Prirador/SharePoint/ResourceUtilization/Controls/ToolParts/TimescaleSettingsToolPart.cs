/*
 * Editor part that hosts the timescale settings user control in the tool pane, giving it a
 * dictionary from Properties when the control is created. It keeps the loaded control in a field
 * as well as finding it by the ID PropertiesTemplate during ApplyChanges.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts {
    internal class TimescaleSettingsToolPart : SPEditorPart {
        #region Properties

        Dictionary<string, object> _properties;
        ToolPartTemplateBase _template;

        public TimescaleSettingsToolPart( string id, string title ) : base( id, title ) {
        }

        public string TemplateFileName { get { return "TimescaleSettingsToolPartTemplate.ascx"; } }
        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public virtual Dictionary<string, object> Properties {
            get {
                // Created empty and cached on first read; nothing from the web part is placed into
                // it.
                if( _properties == null ) {
                    var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
                    _properties = new Dictionary<string, object>();
                }
                return _properties;
            }
        }
        #endregion
        /// <summary>
        /// This method is invoked when the user clicks OK or Apply from the tool pane. 
        /// </summary>
        public override bool ApplyChanges() {
            // EnsureChildControls guarantees the template exists before FindControl looks it up by
            // the ID given in CreateChildControls.
            EnsureChildControls();
            var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
            var template = ControlPanel.FindControl( "PropertiesTemplate" ) as ToolPartTemplateBase;
            var props = template.Properties;
            return true;
        }

        public override void SyncChanges() {
            EnsureChildControls();
            var webPart = (ResourceUtilizationWebPart)WebPartToEdit;
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();
            // The virtual path combines the control templates folder with TemplateFileName, so
            // renaming the .ascx file means changing that property; the loaded control must derive
            // from ToolPartTemplateBase or the cast throws.
            _template = (ToolPartTemplateBase)Page.LoadControl( string.Format( "~/_controltemplates/Prirador.ResourceUtilization/{0}", TemplateFileName ) );
            _template.ID = "PropertiesTemplate";
            _template.LoadProperties( Properties );
            ControlPanel.Controls.Add( _template );
        }
    }
}
