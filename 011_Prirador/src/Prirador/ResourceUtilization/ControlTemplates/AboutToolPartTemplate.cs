/*
 * Fills the About editor panel with the product name, the assembly version and the file version,
 * built as HTML during pre-render. The template exposes no editable settings: Properties is always
 * an empty dictionary. The dictionary passed to LoadProperties is only kept for
 * GetPropsValueOfIndex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Prirador.ResourceUtilization.Controls;

namespace Prirador.ResourceUtilization.ControlTemplates
{
    public class AboutToolPartTemplate : ToolPartTemplateBase
    {
        private IDictionary<string, object> _props;
        protected Literal ltrAssemblyInfo;
        protected Literal ltrCopyright;


        protected override void OnPreRender(EventArgs e)
        {
            SetAssemblyAndCopyrightInfo();
            base.OnPreRender(e);
        }

        /// <summary>
        /// Composes the div shown in ltrAssemblyInfo: the fixed product name, then "Assembly " with
        /// the version segment of the assembly's full name, then the file version inside a coloured
        /// span.
        /// </summary>
        private void SetAssemblyAndCopyrightInfo()
        {
            string content = string.Empty;

            content = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

            Assembly assembly = Assembly.GetExecutingAssembly();

            string assemblyInfo = assembly.FullName;

            string assemblyName = "Prirador Resource Utilization";

            // A full name such as "Name, Version=a.b.c.d, Culture=neutral, ..." is cut to the text
            // from "Version=" up to the next comma. The label therefore reads "Assembly
            // Version=a.b.c.d".
            assemblyInfo = assemblyInfo.Substring(
                assemblyInfo.IndexOf("Version="));

            string assemblyVersion = assemblyInfo.Substring(
                0, assemblyInfo.IndexOf(",")
                );

            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location
                );

            string fileVersion = fileInfo.FileVersion.ToString();

            string productVersion = string.Format("Product Version=<span style='color:#003399'>{0}</span>", fileVersion);

            content = string.Format(content, assemblyName, assemblyVersion, productVersion);

            

            ltrAssemblyInfo.Text = content;

            content = string.Empty;

           
        }

        /// <summary>
        /// Builds a new empty dictionary on every read, so no edited values come back from this
        /// template.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get
            {
                Dictionary<string, object> props = new Dictionary<string, object>();
                
                return props;
            }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }

        /// <summary>
        /// LoadProperties must have run first. Returns the stored value cast to string, or an empty
        /// string when the key is absent.
        /// </summary>
        private string GetPropsValueOfIndex(string _name)
        {
           
            if (_props.ContainsKey(_name)) { 
                return (string)_props[_name];
            }
            return string.Empty;
        }

        
    }
}
