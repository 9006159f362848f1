using System;
using System.Runtime.Remoting.Contexts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;


namespace Prirador.SharePoint
{
    /// <summary>
    /// This web control makes sure a ScriptManager referencing the tags suggestion web service is present on the page.
    /// </summary>
    public class TagsFieldRendering : WebControl
    {
        protected override void OnInit(EventArgs e)
        {
            EnsureChildControls();

            // Adds a ScriptManager only when the page has none, because a page may hold only one;
            // when one exists, the suggestion service reference is added to it here.
            ScriptManager manager = ScriptManager.GetCurrent(this.Page);
            if (manager == null)
            {
                manager = new ScriptManager();
                Controls.Add(manager);
            }
            // The service path starts at the server root rather than the current site.
            manager.Services.Add(new ServiceReference("/_vti_bin/TaggingFeature/TagsSuggestion.asmx"));
        }

        /// <summary>
        /// Render this control to the output parameter specified.
        /// </summary>
        /// <param name="writer">The HTML writer to write out to</param>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
        }
    }
}
