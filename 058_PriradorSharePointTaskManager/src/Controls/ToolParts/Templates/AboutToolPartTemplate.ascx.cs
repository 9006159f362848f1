/*
 * About-box template that, on pre-render, writes the product name, assembly version and file
 * version of the executing assembly into a literal as centered HTML. It keeps the dictionary it is
 * given but its Properties getter returns a new empty one, so an editor part reading it gets no
 * values.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Diagnostics;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates
{
	public class AboutToolPartTemplate : ToolPartTemplateBase
	{
		protected Literal ltrAssemblyInfo;
		protected Literal ltrLicenseInfo;
		protected Literal ltrCopyright;

		private IDictionary<string, object> _propertyValues;

		protected override void OnPreRender(EventArgs e)
		{
			this.EnableAssembly();
			base.OnPreRender(e);
		}

		private void EnableAssembly()
		{
			string label = string.Empty;

			label = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

			Assembly oAssemb = Assembly.GetExecutingAssembly();
			string AssemblyName = oAssemb.FullName;
			string ProductName = "Prirador Task Manager";
			AssemblyName = AssemblyName.Substring(AssemblyName.IndexOf("Version="));
			string Version2 = AssemblyName.Substring(0, AssemblyName.IndexOf(","));
			// The file version comes from the assembly file's version resource, which can differ
			// from the assembly version above.
			FileVersionInfo oFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			string File = oFileVersionInfo.FileVersion.ToString();
			string FileVersion = "Product Version=<span style='color:#003399'>" + File + "</span>";
			label = string.Format(label, ProductName, Version2, FileVersion);

			ltrAssemblyInfo.Text = label;
			label = string.Empty;

		}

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
			this._propertyValues = props;
		}

		// return property value (object) by property name string
		private string GetPropertyValue(string propName)
		{
			if (this._propertyValues.ContainsKey(propName))
			{
				return (string)this._propertyValues[propName];
			}
			return string.Empty;
		}
	}
}
