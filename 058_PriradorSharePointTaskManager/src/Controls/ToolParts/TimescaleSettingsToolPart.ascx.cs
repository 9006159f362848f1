using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

using Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
    class TimescaleSettingsToolPart : SPEditorPart
    {
        public TimescaleSettingsToolPart(string materialTheme, string timelineLayout) : base(materialTheme, timelineLayout)
        {
            
        }
        public string TemplateControlPath
        {
            get { return "TimescaleSettingsToolPartTemplate.ascx"; }
        }

        /// <summary>
        /// Created lazily once per editor part instance and then reused, so LoadProperties always
        /// receives this same dictionary.
        /// </summary>
        private Dictionary<string, object> _PropertiesDictionary;
        
        public virtual Dictionary<string, object> Properties
        {
            get
            {
                if (_PropertiesDictionary == null)
                {
                    // The cast throws if the part being edited is not a GanttWebPart; the result
                    // itself is not used.
                    var mgWebpart = (GanttWebPart)this.WebPartToEdit;
                    _PropertiesDictionary = new Dictionary<string, object>();
                }

                return _PropertiesDictionary;
            }
        }

        /// <summary>
        /// This method could be over-riden to save the new values back to the WebPart
        /// </summary>
        /// <returns></returns>
        public override bool ApplyChanges()
        {
            this.EnsureChildControls();

            var webpart = (GanttWebPart)this.WebPartToEdit;
            // Finds the template by the ID set in CreateChildControls; the two strings must match
            // or ctl is null and the next line throws.
            var ctl = ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
            var props = ctl.Properties;

            // Always reports success; the values read into props are not written to the web part
            // here.
            return true;
        }
        /// <summary>
        /// This method is used to synchronize the state of the EditorPart with WebPart, 
        /// write all the values of WebPart to EditorPart controls
        /// </summary>
        public override void SyncChanges()
        {
            this.EnsureChildControls();

            var webpart = (GanttWebPart)this.WebPartToEdit;

        }

        protected override void CreateChildControls()
        {
            // dynamically add controls
            base.CreateChildControls();
            // The path is the SharePoint 2013 control templates folder, so the .ascx named by
            // TemplateControlPath must be deployed under that folder.
            var ctl = (ToolPartTemplateBase)this.Page.LoadControl(
                    string.Format(
                        "~/_controltemplates/15/Prirador.SharePoint.TaskManager/{0}",
                        TemplateControlPath));


            // FindControl in ApplyChanges depends on this ID.
            ctl.ID = "PropertiesTemplate";
            // pass properties to template

            ctl.LoadProperties(Properties);

            // Added after LoadProperties so the template has its properties before it joins the
            // control tree and builds its children.
            ControlPanel.Controls.Add(ctl);
        }
    }
}
