using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts
{
    /// <summary>
    /// Represents an editor toolpart that host ToolPartTemplate control.
    /// </summary>
    internal class AboutToolPart : SPEditorPart
    {
        /// <summary>
        /// Created on first access and handed to the template when the child controls are built.
        /// </summary>
        private Dictionary<string, object> properties;

        public AboutToolPart(string id, string title)
            : base(id, title)
        {
        }

        /// <summary>
        /// Gets toolpart template filename
        /// </summary>
        public string TemplateFileName
        {
            get
            {
                return "AboutToolPartTemplate.ascx";
            }
        }

        /// <summary>
        /// Gets toolpart properties
        /// </summary>
        public virtual Dictionary<string, object> Properties
        {
            get
            {
                if (this.properties == null)
                {
                    this.properties = new Dictionary<string, object>();
                }

                return this.properties;
            }
        }

        /// <summary>
        /// Gets or sets toolpart template control
        /// </summary>
        private ToolPartTemplateBase TemplateControl { get; set; }

        /// <summary>
        /// Apply property changes
        /// </summary>
        /// <returns>true if change</returns>
        public override bool ApplyChanges()
        {
            this.EnsureChildControls();
            return true;
        }

        /// <summary>
        /// Sync changes
        /// </summary>
        public override void SyncChanges()
        {
            this.EnsureChildControls();
        }

        /// <summary>
        /// Called by the ASP.NET page framework to notify server controls that use composition-based implementation to create any child controls they contain in preparation for posting back or rendering.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The template must be deployed under _controltemplates and must derive from
            // ToolPartTemplateBase, or the cast throws.
            this.TemplateControl = (ToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/Prirador.ResourceUtilization/{0}", this.TemplateFileName));
            this.TemplateControl.ID = "PropertiesTemplate";
            // Properties are loaded before the control is added, so the template has them by the
            // time it joins the page lifecycle.
            this.TemplateControl.LoadProperties(Properties);
            this.ControlPanel.Controls.Add(this.TemplateControl);
        }
    }
}
