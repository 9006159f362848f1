extern alias v1;
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.AlertsReceivers;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using PriradorAlertSettings = v1::Prirador.SharePoint.AlertsReceivers.PriradorAlertSettings;

namespace Prirador.SharePoint.Alert {
    public class AlertSettings : LayoutsPageBase {
		protected Microsoft.SharePoint.WebControls.InputFormTextBox uxADDomain;
		protected Microsoft.SharePoint.WebControls.InputFormTextBox uxADUser;
		protected Microsoft.SharePoint.WebControls.InputFormTextBox uxADPassword;

		private PriradorAlertSettings _alertSettings;

		protected override void OnLoad(EventArgs e) {
		}

		/// <summary>
		/// Fields are filled at LoadComplete rather than Load, after postback data has been
		/// applied.
		/// </summary>
		protected override void OnLoadComplete(EventArgs e) {
			InitAlertSettings();

			if (_alertSettings != null) {
				uxADDomain.Text = _alertSettings.Domain;
				uxADUser.Text = _alertSettings.User;
				uxADPassword.Text = _alertSettings.Password;
			}

			base.OnLoadComplete(e);
		}

		private void InitAlertSettings() {
			SPWebApplication webApp = Microsoft.SharePoint.SPContext.Current.Site.WebApplication;

			// The settings are a persisted child object of the web application, looked up by the
			// name "PriradorAlertSettings"; the result is null if it has never been saved.
			_alertSettings = webApp.GetChild<PriradorAlertSettings>("PriradorAlertSettings");
		}

		public void BtnSubmit_Click(object sender, EventArgs e) {
			// The settings object lets any caller save it (HasAdditionalUpdateAccess), so only a site
			// administrator may save the account here.
			Microsoft.SharePoint.Utilities.SPUtility.EnsureSiteAdminAccess(Microsoft.SharePoint.SPContext.Current.Web);
			InitAlertSettings();

			if (_alertSettings == null) {
				// First save: the settings object is created with a new GUID under the current web
				// application.
				_alertSettings = new PriradorAlertSettings(Microsoft.SharePoint.SPContext.Current.Site.WebApplication, Guid.NewGuid());
			}

			_alertSettings.Domain = uxADDomain.Text;
			_alertSettings.User = uxADUser.Text;
			_alertSettings.Password = uxADPassword.Text;

			// Update persists the object to the configuration store; the redirect that follows
			// ends the request.
			_alertSettings.Update();

			Page.Response.Redirect("~/_layouts/settings.aspx");
		}

		public void BtnCancel_Click(object sender, EventArgs e) {
			Page.Response.Redirect("~/_layouts/settings.aspx");
		}
    }
}
