using System;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.ListFormDesigner
{
	[global::System.CLSCompliant(false)]
	public class AboutToolPart : Microsoft.SharePoint.WebPartPages.ToolPart
    {
        /// <summary>
        /// Assigned only in CreateChildControls and read by RenderToolPart.
        /// </summary>
        private BaseWebPart thisWebPart;

        public AboutToolPart()
        {
            Title = VFDUtility.GetLocalResourceObject("AboutToolPartTitle");
        }

        protected override void CreateChildControls()
        {
            // The cast throws InvalidCastException if the selected web part does not derive from
            // BaseWebPart.
            this.thisWebPart = (BaseWebPart)base.ParentToolPane.SelectedWebPart;
        }

        protected override void RenderToolPart(System.Web.UI.HtmlTextWriter writer)
        {
            string str1 = string.Empty;
            str1 = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";
            Assembly assembly = Assembly.GetExecutingAssembly();
            string text = assembly.FullName;
            string assemblyName = text.Substring(0, text.IndexOf(","));
            text = text.Substring(text.IndexOf("Version="));
            string assemblyVersion = text.Substring(0, text.IndexOf(","));
            string str2 = string.Format("Product Version=<span style='color:#003399'>{0}</span>", VFDUtility.GetAssemblyVersion());

            str1 = string.Format(str1, assemblyName, assemblyVersion, str2);
            writer.Write(str1);
            str1 = string.Empty;
            VFDUtility.CheckLicense(thisWebPart, false);
            // A null License shows the not-found message in red instead of an expiry line.
            if (thisWebPart.License != null)
            {
                if (((ZaltaVex.Licensing.v3.SecureLicense)thisWebPart.License).IsTrial)
                {
                    ZaltaVex.Licensing.v3.TimeLimitMonitor license = ((ZaltaVex.Licensing.v3.SecureLicense)thisWebPart.License).GetFirstTimeLimit();
                    // For a trial the shown date is now plus the first time limit's remaining
                    // time, so 10 days left on the 1st shows the 11th.
                    str1 += string.Format("<div style='padding:7px;'>{0}</div>", string.Format(VFDUtility.GetLocalResourceObject("AboutLicenseActivated"), DateTime.Now.AddTicks(license.RemainingTime.Ticks).ToShortDateString()));
                }
                else
                    str1 += string.Format("<div style='padding:7px;'>{0}</div>", string.Format(VFDUtility.GetLocalResourceObject("AboutLicenseActivated"), "Unlimited"));
            }
            else
                str1 += string.Format("<div style='color:red;padding:7px;'>{0}</div>", VFDUtility.GetLocalResourceObject("AboutLicenseNotFound"));

            writer.Write(str1);
            var cr = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
             if (cr.Length > 0)
                writer.Write(string.Format("<div style='text-align:center;'>{0}</div>", ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright));
        }

        public override void ApplyChanges()
        {
            EnsureChildControls();
        }
    }
}
