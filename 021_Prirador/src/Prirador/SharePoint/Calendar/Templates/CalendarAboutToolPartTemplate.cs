using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarAboutToolPartTemplate : CalendarToolPartTemplateBase
    {
        protected Literal ltrAssemblyInfo;
        protected Literal ltrLicenseInfo;
        protected Literal ltrCopyright;

        private IDictionary<string, object> properties;

        protected override void OnPreRender(EventArgs e)
        {
            FillInfoLiterals();
            base.OnPreRender(e);
        }

        /// <summary>
        /// Splits the assembly's full name on commas. The part before the first comma is the simple
        /// name. The segment from "Version=" up to the next comma is kept together with its prefix,
        /// so the output reads "Assembly Version=...", followed by the value from
        /// Utilities.GetAssemblyFileVersion shown in blue.
        /// </summary>
        public string GetAssemblyInfo()
        {
            string htmlTemplate = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

            string assemblyID = Assembly.GetExecutingAssembly().FullName;
            string assemblyName = assemblyID.Substring(0, assemblyID.IndexOf(","));
            assemblyID = assemblyID.Substring(assemblyID.IndexOf("Version="));
            string assemblyVersion = assemblyID.Substring(0, assemblyID.IndexOf(","));
            string productVersion = string.Format("Product Version=<span style='color:#003399'>{0}</span>", Utilities.GetAssemblyFileVersion());

            return string.Format(htmlTemplate, new object[] { assemblyName, assemblyVersion, productVersion });
        }

        public string GetLicenseInfo()
        {
            string licenseInfoCustom = string.Empty;

            // License is read after LicensingHelper.CheckLicense runs for this control. A null
            // License produces the red not-found message.
            LicensingHelper.CheckLicense(this, false);
            if (License != null)
            {
                // A trial license shows its expiry as the current time plus the remaining time of
                // its first time limit, in short date format. Any other license shows "Unlimited"
                // in the same localized sentence.
                if (((SecureLicense)License).IsTrial)
                {
                    var licenseAttributes = ((SecureLicense)License).GetFirstTimeLimit();
                    licenseInfoCustom += string.Format(
                        "<div style='padding:7px;'>{0}</div>",
                        string.Format(
                            Utilities.GetLocalizedString("AboutLicenseActivated"),
                            DateTime.Now.AddTicks(licenseAttributes.RemainingTime.Ticks).ToShortDateString()));
                }
                else
                {
                    licenseInfoCustom += string.Format(
                        "<div style='padding:7px;'>{0}</div>",
                        string.Format(
                            Utilities.GetLocalizedString("AboutLicenseActivated"),
                            "Unlimited"));
                }

            }
            else
            {
                licenseInfoCustom += string.Format(
                    "<div style='color:red;padding:7px;'>{0}</div>",
                    Utilities.GetLocalizedString("AboutLicenseNotFound"));
            }

            // At most one edition line is added, checked in the order Pro, Standard, Pro Exchange.
            // If none matches, only the status line is returned.
            if (LicensingHelper.IsProLicense())
            {
                licenseInfoCustom += string.Format(
                    "<div align='center' style='color:red;padding:5px;font-weight:bold;'>{0}</div>",
                    "Pro Version License");
            }
            else if (LicensingHelper.IsStandardLicense())
            {
                licenseInfoCustom += string.Format(
                    "<div align='center' style='color:red;padding:5px;font-weight:bold;'>{0}</div>",
                    "Standard Version License");
            }
            else if (LicensingHelper.IsProExchangeLicense())
            {
                licenseInfoCustom += string.Format(
                    "<div align='center' style='color:red;padding:5px;font-weight:bold;'>{0}</div>",
                    "Pro Exchange Version License");
            }

            return licenseInfoCustom;
        }

        public string GetCopyright()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            if (executingAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Length > 0)
            {
                return string.Format(
                    "<div style='text-align:center;'>{0}</div>",
                    ((AssemblyCopyrightAttribute)executingAssembly.GetCustomAttributes(
                             typeof(AssemblyCopyrightAttribute), false)[0]).Copyright);
            }
            return string.Empty;
        }

        private void FillInfoLiterals()
        {
            ltrAssemblyInfo.Text = GetAssemblyInfo();
            ltrLicenseInfo.Text = GetLicenseInfo();
            ltrCopyright.Text = GetCopyright();
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                // Returns a new empty dictionary on every read, so this tool part contributes no
                // settings when properties are collected.
                return new Dictionary<string, object>();
            }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            properties = props;
        }

        /// <summary>
        /// Returns the stored value cast to string, or an empty string when the key is absent.
        /// LoadProperties must have run first, because properties is null until then.
        /// </summary>
        private string GetProperty(string key)
        {
            if (properties.ContainsKey(key))
            {
                return (string)properties[key];
            }
            return string.Empty;
        }
    }
}
