/*
 * Editor panel for the chart settings of a ResourceUtilizationWebPart. It loads a user control
 * template into the inherited ControlPanel and seeds it with the part's ViewConfig. On apply it
 * copies the template's edited ViewConfig back onto the part. The template's ID links
 * CreateChildControls to ApplyChanges, which looks the template up by that ID.
 */
using System;
using System.Collections.Generic;
using Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts
{
    class ChartSettingsToolPart : SPEditorPart
    {
        private Dictionary<string, object> properties;
        private ToolPartTemplateBase editor;

        public ChartSettingsToolPart(string uniqueID, string uiTitle) : base(uniqueID, uiTitle)
        { 
        }

        public string TemplateFileName
        {
            get { return "ChartSettingsToolPartTemplate.ascx"; }
        }

        public virtual Dictionary<string, object> Properties
        {
            get
            {
                // The dictionary is built on first access and cached for the life of this tool
                // part, so later reads return the ViewConfig captured at that moment.
                if (properties == null)
                {
                    ResourceUtilizationWebPart cpart = (ResourceUtilizationWebPart)WebPartToEdit;
                    properties = new Dictionary<string, object>();
                    properties.Add("ViewConfig", cpart.ViewConfig);
                }
                return properties;
            }
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            ResourceUtilizationWebPart cpart = (ResourceUtilizationWebPart)WebPartToEdit;
            // FindControl depends on the ID assigned in CreateChildControls; the
            // EnsureChildControls call above makes sure the template has been created first.
            ToolPartTemplateBase prop = ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
            IDictionary<string, object> values = prop.Properties;
            cpart.ViewConfig = (ViewConfig)values["ViewConfig"];
            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            ResourceUtilizationWebPart cpart = (ResourceUtilizationWebPart)WebPartToEdit;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            editor = (ToolPartTemplateBase)Page.LoadControl(String.Format("~/_controltemplates/Prirador.ResourceUtilization/{0}", TemplateFileName));
            editor.ID = "PropertiesTemplate";
            editor.LoadProperties(Properties);
            ControlPanel.Controls.Add(editor);
        }
    }
}
