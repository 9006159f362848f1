using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Reflection;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.ADConfigFeature
{
	[CLSCompliant(false)]
	public class AboutToolPart : ToolPart
	{
		BaseWebPart _bcWebPart;

		/// <summary>
		/// Constructor
		/// </summary>
		public AboutToolPart()
		{
			Title = LicenseHelper.GetLocalizedResource("AboutToolPartTitle");
		}

		/// <summary>
		/// Create Child Controls
		/// </summary>
		protected override void CreateChildControls()
		{
			// The cast throws InvalidCastException when the selected web part does not derive from
			// BaseWebPart. Until this runs, the field is null.
			_bcWebPart = (BaseWebPart)ParentToolPane.SelectedWebPart;
		}

		/// <summary>
		/// Render
		/// </summary>
		/// <param name="writer"></param>
		protected override void RenderToolPart(HtmlTextWriter writer)
		{
			string strHTML = string.Empty;

			strHTML = strHTML + "<div style='padding:7px;text-align:center;'>{0}<br/>Assembly {1}<br/>{2}</div>";

			Assembly ass = Assembly.GetExecutingAssembly();
			String fullName = ass.FullName;
			String assName = fullName.Substring(0, fullName.IndexOf(","));
			fullName = fullName.Substring(fullName.IndexOf("Version="));
			String assVer = fullName.Substring(0, fullName.IndexOf(","));

			String strLicense = String.Format("Product Version=<span style='color:#003399'>{0}</span>", LicenseHelper.GetAssemblyFileVersion());         
			

			strHTML = String.Format(strHTML, assName, assVer , strLicense); 

			writer.Write(strHTML);

            strHTML = String.Empty;

            // The license check runs before License is read. If License is still null afterwards,
            // the red not-found message is shown.
            LicenseHelper.CheckLicense(_bcWebPart, false);
            if (_bcWebPart.License != null)
            {
				if (((SecureLicense)_bcWebPart.License).IsTrial)
				{
					// A trial shows today plus the remaining time, so 10 days left displays the
					// short date ten days from now. Other licenses show "Unlimited".
					TimeLimitMonitor trialLicense = ((SecureLicense)_bcWebPart.License).GetFirstTimeLimit();
					strHTML = strHTML + String.Format("<div style='padding:7px;'>{0}</div>",
						String.Format(LicenseHelper.GetLocalizedResource("AboutLicenseActivated"),
						DateTime.Now.AddTicks(trialLicense.RemainingTime.Ticks).ToShortDateString()));
				}
				else
				{
					strHTML = strHTML + String.Format("<div style='padding:7px;'>{0}</div>",
						String.Format(LicenseHelper.GetLocalizedResource("AboutLicenseActivated"), "Unlimited"));
				}
            }
            else
            {
				strHTML = strHTML + String.Format("<div style='color:red;padding:7px;'>{0}</div>", LicenseHelper.GetLocalizedResource("AboutLicenseNotFound"));
            }

            writer.Write(strHTML);

			if (ass.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Length > 0)
			{
				writer.Write(string.Format("<div style='text-align:center;'>{0}</div>", ((AssemblyCopyrightAttribute)ass.GetCustomAttributes(
					typeof(AssemblyCopyrightAttribute), false)[0]).Copyright));
			}           
		}

		/// <summary>
		/// Apply changes
		/// </summary>
		public override void ApplyChanges()
		{
			this.EnsureChildControls();
		}
	}
}
