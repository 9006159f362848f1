/*
 * Builds the HTML block in the image slider's About tool part that shows the assembly version and
 * the file's product version. On pre-render it reads the executing assembly's full name and its
 * file version info, formats both into a centered div and writes that into ltrAssemblyInfo before
 * the base pre-render runs. The part exposes no editable properties, and whatever LoadProperties
 * receives is only held for lookups by name.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Rhino.Licensing;
using System.Diagnostics;
using System.Reflection;

namespace Prirador.SharePoint.ImageSlider
{
    public class AboutToolPartTemplate : ImageSliderToolPartTemplateBase
    {
        protected Literal ltrAssemblyInfo;
        protected Literal ltrLicenseInfo;
        protected Literal ltrCopyright;

        IDictionary<string, object> _properties;

        protected override void OnPreRender(EventArgs e)
        {
            ShowAssemblyInfo();
            base.OnPreRender(e);
        }

        private void ShowAssemblyInfo()
        {
            var infoTemplate = "";
            infoTemplate = @"<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";
            var assemblyInfo = System.Reflection.Assembly.GetExecutingAssembly().FullName;
            var productName = "Prirador Image Slider";
            assemblyInfo = assemblyInfo.Substring(assemblyInfo.IndexOf("Version="));
            assemblyInfo = assemblyInfo.Substring(0, assemblyInfo.IndexOf(","));

            // FileVersion comes from the version resource of the assembly file on disk, so it can
            // differ from the assembly version above.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString();
            var pVersion = string.Format("Product Version=<span style='color:#003399'>{0}</span>", version);

            infoTemplate = string.Format(infoTemplate, productName, assemblyInfo, pVersion);
            ltrAssemblyInfo.Text = infoTemplate;
        }

        public override IDictionary<string, object> Properties
        {
            get { return new Dictionary<string, object>(); }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }
        private string GetPropertyValue(string propertyName)
        {
            // Returns an empty string for an absent name; a present value that is not a string
            // makes the cast throw.
            if (_properties.ContainsKey(propertyName))
            {
                return (string)_properties[propertyName];
            }
            return string.Empty;
        }
    }
}
