using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Prirador.SharePoint.GridView
{
    [CLSCompliant(false)]
    public class GridWebPart : WebPart
    {
        protected UserControl userControl;

        
        public GridWebPart()
        {
            this.ID = "priradorGridView";
            this.Title = "Prirador GridView";
        }

        public override ToolPart[] GetToolParts()
        {
            // Only the standard tool part is offered; no custom property panes.
            ToolPart[] toolParts = new ToolPart[1];
            WebPartToolPart standardToolParts = new WebPartToolPart();
            toolParts[0] = standardToolParts;
                    
            return toolParts;
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Path under the control templates folder; it must match where the .ascx is deployed.
            string controlTemplatePath = "/_controltemplates/Prirador.SharePoint.GridView/GridWebPart.ascx";
            userControl =
            (System.Web.UI.UserControl)Page.LoadControl(controlTemplatePath);

            // Children are built here, so the user control is added on each request rather than
            // kept between postbacks.
            this.Controls.Add(userControl);
        }
    }
}
