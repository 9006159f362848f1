/*
 * Lets a user edit a WorkflowMonitorWebPart's settings through a template control that is loaded
 * from the control templates folder into the inherited ControlPanel. SyncChanges reads the part's
 * WPConfigProperty string, deserializes it into a WPConfig and hands it to the template.
 * ApplyChanges takes the template's values, serializes them back into that property and asks the
 * part to rebind.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
    internal class EToolPart : SPEditorPart
    {
        private string TemplateControlPath = @"/_CONTROLTEMPLATES/15/Prirador.WorkflowMonitor/ToolPartTemplates/ToolPartTemplate.ascx";

        private ToolPartTemplate tpTemplate;

        public EToolPart(string PartID, string Title)
            : base(PartID, Title)
        {
        }

        public override bool ApplyChanges()
        {
            WorkflowMonitorWebPart WP = (WorkflowMonitorWebPart)WebPartToEdit;
            WP.WPConfigProperty = WebHelper.SerializeToString(tpTemplate.GetValues());
            WP.RebindWF();
            return true;
        }

        public override void SyncChanges()
        {
            // Runs CreateChildControls if it has not run yet, so tpTemplate is loaded before
            // SetValues uses it.
            EnsureChildControls();
            WorkflowMonitorWebPart WP = (WorkflowMonitorWebPart)WebPartToEdit;
            WPConfig config = Prirador.SharePoint.Helpers.WebHelper.SerializeFromString<WPConfig>(WP.WPConfigProperty);
            tpTemplate.SetValues(config);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            tpTemplate = this.Page.LoadControl(TemplateControlPath) as ToolPartTemplate;
            ControlPanel.Controls.Add(tpTemplate);
        }
    }
}
