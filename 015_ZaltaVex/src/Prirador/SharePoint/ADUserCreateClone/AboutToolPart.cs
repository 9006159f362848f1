using System;
using System.Reflection;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Prirador.SharePoint;

namespace Prirador.SharePoint.ADUserCreateClone
{
    [System.CLSCompliant(false)]
    public class AboutToolPart : ToolPart
    {
        private ADUserCCWebPart _webPart;
        public AboutToolPart()
        {
            this.Title = Localization.GetLocalizedString("AboutToolPartTitle");
        }

        protected override void CreateChildControls()
        {
            // Only caches the selected web part; RenderToolPart relies on this having run.
            _webPart = (ADUserCCWebPart)ParentToolPane.SelectedWebPart;
        }

        protected override void RenderToolPart(System.Web.UI.HtmlTextWriter writer)
        {
            string text = string.Empty;
            text = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string qualifiedName = executingAssembly.FullName;
            string assemblyTitle = qualifiedName.Substring(0, qualifiedName.IndexOf(","));
            qualifiedName = qualifiedName.Substring(qualifiedName.IndexOf("Version="));
            string version = qualifiedName.Substring(0, qualifiedName.IndexOf(","));
            string productVersion = String.Format("Product Version=<span style='color:#003399'>{0}</span>", Localization.GetAssemblyFileVersion());
            text = string.Format(text, assemblyTitle, version, productVersion);
            writer.Write(text);
            text = string.Empty;
            Localization.CheckLicense(_webPart, false);
            if (_webPart.License != null)
            {
                ZaltaVex.Licensing.v3.TimeLimitMonitor period;
                // For a trial licence, the shown expiry is now plus the remaining time of the
                // first time limit, e.g. 10 days remaining on the 1st of a month shows the 11th.
                if (((ZaltaVex.Licensing.v3.SecureLicense)_webPart.License).IsTrial)
                {
                    period = ((ZaltaVex.Licensing.v3.SecureLicense)_webPart.License).GetFirstTimeLimit();
                    text += string.Format("<div style='padding:7px;'>{0}</div>",
                       string.Format(Localization.GetLocalizedString("AboutLicenseActivated"), DateTime.Now.AddTicks(period.RemainingTime.Ticks).ToShortDateString()));
                }
                else
                {
                    // Non-trial licences show "Unlimited" in the same localized message.
                    text += string.Format("<div style='padding:7px;'>{0}</div>", string.Format(Localization.GetLocalizedString("AboutLicenseActivated"), "Unlimited"));
                }
            }
            else
            {
                // A null License after the check shows the not-found message in red.
                text += string.Format("<div style='color:red;padding:7px;'>{0}</div>", Localization.GetLocalizedString("AboutLicenseNotFound"));
            }
            writer.Write(text);

            object[] atts = executingAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (atts.Length > 0)
            {
                writer.Write(string.Format("<div style='text-align:center;'>{0}</div>", ((AssemblyCopyrightAttribute)executingAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright));
            }
        }

        public override void ApplyChanges()
        {
            EnsureChildControls();

        }
    }
}
