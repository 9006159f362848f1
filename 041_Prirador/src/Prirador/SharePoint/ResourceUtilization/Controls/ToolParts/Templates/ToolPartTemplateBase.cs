/*
 * Base user control whose Properties returns null and whose LoadProperties does nothing until a
 * subclass overrides them.
 */
namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebPartPages;

    public class ToolPartTemplateBase : UserControl
    {
        public void Page_Load(object sender, EventArgs e)
        {
        }

        public virtual IDictionary<string, object> Properties
        {
            get { return null; }
        }

        public virtual void LoadProperties(IDictionary<string, object> props)
        {
        }

        public void EnsureControls()
        {
            // Calls the protected CreateChildControls directly so outside code can build the child
            // controls on demand.
            CreateChildControls();
        }
    }
}
