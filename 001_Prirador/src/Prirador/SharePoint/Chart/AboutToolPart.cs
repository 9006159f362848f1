/*
 * Renders the About panel of the chart web part's tool pane. It shows the executing assembly's
 * name and version, its file version, and whether a licence is active and until when. All visible
 * text except the version labels comes from localized resources. The panel only displays
 * information and changes nothing.
 */
using System;
using System.Reflection;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Chart
{
    /// <summary>Shows the assembly and product version and the licence state (as 003's AboutToolPart).</summary>
    [CLSCompliant(false)]
    public class AboutToolPart : ToolPart
    {
        public AboutToolPart()
        {
            Title = ChartHelper.GetLocalizedString("AboutToolPartTitle");
        }

        protected override void RenderToolPart(HtmlTextWriter writer)
        {
            // The tool pane's selected web part must be a BaseWebPart; any other part makes this
            // cast throw.
            BaseWebPart webPart = (BaseWebPart)ParentToolPane.SelectedWebPart;
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            writer.Write("<div style='padding:7px;text-align:center;'>{0}<br/>Assembly Version={1}<br/>Product Version=<span style='color:#003399'>{2}</span></div>",
                name.Name, name.Version, ChartHelper.GetAssemblyFileVersion());
            // The check runs before License is read, so the panel reports the licence state as it
            // stands after the check.
            ChartHelper.CheckLicense(webPart, false);
            ZaltaVex.Licensing.v3.SecureLicense license = webPart.License as ZaltaVex.Licensing.v3.SecureLicense;
            if (license == null)
                writer.Write("<div style='color:red;padding:7px;'>{0}</div>", ChartHelper.GetLocalizedString("AboutLicenseNotFound"));
            else
                writer.Write("<div style='padding:7px;'>{0}</div>", string.Format(ChartHelper.GetLocalizedString("AboutLicenseActivated"),
                    license.IsTrial ? DateTime.Now.Add(license.GetFirstTimeLimit().RemainingTime).ToShortDateString() : "Unlimited"));
        }

        public override void ApplyChanges()
        {
            // Nothing is written back to the web part, since this panel has no editable settings.
            EnsureChildControls();
        }
    }
}
