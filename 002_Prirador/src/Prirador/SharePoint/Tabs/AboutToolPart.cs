/*
 * Renders the About panel in the tabs web part's tool pane: the executing assembly's name and
 * version, then the licence state in fixed English text.
 */
using System;
using System.Reflection;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Tabs
{
    /// <summary>Shows the assembly version and the licence state (as 003's AboutToolPart).</summary>
    [CLSCompliant(false)]
    public class AboutToolPart : ToolPart
    {
        public AboutToolPart()
        {
            Title = "About";
        }

        protected override void RenderToolPart(HtmlTextWriter writer)
        {
            // The tool pane's selected part must be a BaseWebPart or this cast throws.
            BaseWebPart webPart = (BaseWebPart)ParentToolPane.SelectedWebPart;
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            writer.Write("<div style='padding:7px;text-align:center;'>{0}<br/>Assembly Version={1}</div>", name.Name, name.Version);
            // The tabs' licence check runs first and License is read only afterwards; a null
            // value, or one that is not a SecureLicense, counts as not found.
            TabUtilities.CheckLicense(webPart, false);
            ZaltaVex.Licensing.v3.SecureLicense license = webPart.License as ZaltaVex.Licensing.v3.SecureLicense;
            if (license == null)
                writer.Write("<div style='color:red;padding:7px;'>License not found.</div>");
            else
                writer.Write("<div style='padding:7px;'>License activated until {0}</div>",
                    license.IsTrial ? DateTime.Now.Add(license.GetFirstTimeLimit().RemainingTime).ToShortDateString() : "Unlimited");
        }

        public override void ApplyChanges()
        {
            // Applying changes sets nothing on the web part, because the panel is read-only.
            EnsureChildControls();
        }
    }
}
