using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Reflection;
using System.Collections;

namespace Prirador.SharePoint.Alert.Templates {
    public class AlertAboutToolPartTemplate : AlertToolPartTemplateBase {
        protected Literal ltrAssemblyInfo;
		protected Literal ltrLicenseInfo;
        protected Literal ltrCopyright;

        #region Render Methods

        protected override void OnPreRender(EventArgs e) {
            InitAboutInfo();
            base.OnPreRender(e);
        }

        private void InitAboutInfo() {
            string info = string.Empty;
			string format = "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>"; 

            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            string assemblyInfo = thisExe.FullName;
            // With a FullName such as "Name, Version=a.b.c.d, Culture=neutral, ...", the title is
            // "Name". The next two lines cut from "Version=" to the following comma, giving
            // "Version=a.b.c.d".
            string assemblyTitle = assemblyInfo.Substring(0, assemblyInfo.IndexOf(","));
            assemblyInfo = assemblyInfo.Substring(assemblyInfo.IndexOf("Version="));
			string assemblyVer = assemblyInfo.Substring(0, assemblyInfo.IndexOf(","));
            string prodVer = string.Format("Product Version=<span style='color:#003399'>{0}</span>", PriradorHelper.ProductVersionString());

			info = string.Format(format, assemblyTitle, assemblyVer, prodVer);
 
            ltrAssemblyInfo.Text = info;

			info = string.Empty;
			// License is examined only after CheckLicense has been called for this part.
			PriradorHelper.CheckLicense(this, Localization, false);
			if (License != null) {
				if (License.IsActivated) {
					// The shown date is now plus the remaining time of the first time limit; 30
					// days remaining on a given day shows that day plus 30.
					var fi = License.GetFirstTimeLimit();
					string format1 = "<div style='padding:7px;'>{0}</div>";
					info += string.Format(format1, string.Format(PriradorHelper.GetResourceString(Page, Localization, "AboutLicenseActivated"), DateTime.Now.AddTicks(fi.RemainingTime.Ticks).ToShortDateString()));
				} else {
					// A license that is not activated uses the same resource string, with
					// "Unlimited" in place of a date.
					info += string.Format("<div style='padding:7px;'>{0}</div>", string.Format(PriradorHelper.GetResourceString(Page, Localization, "AboutLicenseActivated"), "Unlimited"));
				}
			} else {
				// A null License gives the not-found message in red.
				info += string.Format("<div style='color:red;padding:7px;'>{0}</div>", PriradorHelper.GetResourceString(Page, Localization, "AboutLicenseNotFound"));
			}
			ltrLicenseInfo.Text = info;

            object[] copyrights = thisExe.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (copyrights.Length > 0) {
                ltrCopyright.Text = string.Format("<div style='text-align:center;'>{0}</div>", ((AssemblyCopyrightAttribute)thisExe.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright);
            }
        }


		#endregion
		#region IAlertToolTemplate Members
		/// <summary>
		/// A fresh empty dictionary is built on each get, so anything added to it by a caller is
		/// not kept.
		/// </summary>
		public override IDictionary<string, object> Properties {
			get {
				Dictionary<string, object> props = new Dictionary<string, object>();
				return props;
			}
		}
		IDictionary<string, object> _properties;
		public override void LoadProperties(IDictionary<string, object> props) {
			_properties = props;
		}
		/// <summary>
		/// A missing key gives an empty string; a present value is cast to string.
		/// </summary>
		private string GetPropertyValue(string key) {
			if (_properties.ContainsKey(key))
				return (string)_properties[key];
			return string.Empty;
		}
		#endregion
	}
}
