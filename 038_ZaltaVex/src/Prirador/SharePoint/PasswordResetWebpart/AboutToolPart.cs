using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Reflection;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    public class AboutToolPart : ToolPart
    {
        PasswordResetWebpart myWP;

        public AboutToolPart()
        {
            Title = PriradorHelper.GetResourceString("AboutToolPartTitle");
        }

        protected override void CreateChildControls()
        {
            myWP = (PasswordResetWebpart)ParentToolPane.SelectedWebPart;
        }

        protected override void RenderToolPart(HtmlTextWriter writer)
        {
            string retString = string.Empty;

            retString = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string fullAsmName = asm.FullName;
            string asmName = fullAsmName.Substring(0, fullAsmName.IndexOf(","));
            string ver = fullAsmName.Substring(fullAsmName.IndexOf("Version="));
            string asmVer = ver.Substring(0, ver.IndexOf(","));

            string newLabel = String.Format("Product Version=<span style='color:#003399'>{0}</span>", PriradorHelper.GetAssemblyFileVersion());
            retString = String.Format(retString, asmName, asmVer, newLabel);

            writer.Write(retString);


            retString = string.Empty;


            // The license check runs before License is read. If License is still null afterwards,
            // the red not-found line is shown.
            PriradorHelper.CheckLicense(myWP, false);

            if (myWP.License != null)
            {
                if (myWP.License.IsTrial)
                {
                    // For a trial, the date shown is now plus the remaining time of the first time
                    // limit. For example, 10 days remaining renders as the date ten days from
                    // today.
                    TimeLimitMonitor trInfo = myWP.License.GetFirstTimeLimit();
                    retString += String.Format("<div style='padding:7px;'>{0}</div>",
                        String.Format(PriradorHelper.GetResourceString("AboutLicenseActivated"), DateTime.Now.AddTicks(trInfo.RemainingTime.Ticks).ToShortDateString()));
                }
                else
                {
                    retString += String.Format("<div style='padding:7px;'>{0}</div>", String.Format(PriradorHelper.GetResourceString("AboutLicenseActivated"), "Unlimited"));
                }
            }
            else
            {
                retString += String.Format("<div style='color:red;padding:7px;'>{0}</div>", PriradorHelper.GetResourceString("AboutLicenseNotFound"));
            }

            writer.Write(retString);


            object[] cr = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);

            if (cr.Length > 0)
            {
                writer.Write(String.Format("<div style='text-align:center;'>{0}</div>",
                    ((System.Reflection.AssemblyCopyrightAttribute)asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)[0]).Copyright));
            }
        }

        public override void SyncChanges()
        { }

        public override void ApplyChanges()
        {
            EnsureChildControls();
        }
    }
}
