/*
 * Shows product and version details for the tool pane and offers no editable settings. During
 * pre-render, LoadProductInfo reads the running assembly's identity version and its file version
 * and writes them as one HTML block into ltrAssemblyInfo. Properties handed in through
 * LoadProperties are stored for lookup by key, and the Properties getter always returns a new
 * empty dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Reflection;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates
{
    public class AboutToolPartTemplate : ToolPartTemplateBase
    {
        protected Literal ltrAssemblyInfo;
        protected Literal ltrLicenseInfo;
        protected Literal ltrCopyright;

        IDictionary<string, object> _properties;

        protected override void OnPreRender(EventArgs e)
        {
            // The literal is filled before base pre-render runs, so it gets fresh text on every
            // request, including postbacks.
            LoadProductInfo();
            base.OnPreRender(e);
        }

        private void LoadProductInfo()
        {
            string strFormat = "";
            strFormat = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

            Assembly asm = Assembly.GetExecutingAssembly();
            string fullName = asm.FullName;
            string key = "Prirador Resource Utilization";
            fullName = fullName.Substring(fullName.IndexOf("Version="));
            string version = fullName.Substring(0, fullName.IndexOf(","));

            // The file version comes from the Win32 version resource of the DLL on disk, so it can
            // differ from the assembly identity version above.
            FileVersionInfo fileVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string fileVersion = fileVer.FileVersion.ToString();

            string versionInfo = string.Format("Product Version=<span style='color:#003399'>{0}</span>", fileVersion);

            strFormat = string.Format(strFormat, key, version, versionInfo);
            ltrAssemblyInfo.Text = strFormat;

            strFormat = "";
        }


        public override IDictionary<string, object> Properties
        {
            get 
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();

                return dict; 
            }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _properties = props;
        }

        private string GetValueFromProperties(string key)
        {
            // A missing key gives an empty string, and a value that is not a string fails the
            // cast.
            if (_properties.ContainsKey(key))
            {
                return (string)_properties[key];
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
