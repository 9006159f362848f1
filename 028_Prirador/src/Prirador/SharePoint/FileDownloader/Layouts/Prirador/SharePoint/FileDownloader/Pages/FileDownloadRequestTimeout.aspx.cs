/*
 * Lets a user pick a SharePoint web application and view or change its request-management timeout
 * in seconds. OnInit wires the buttons, sets the labels and runs the license check. If that check
 * fails, the form content is removed. OnLoadComplete then shows the stored timeout only when
 * licensed. Save writes the parsed value back to the selected web application, and Back returns to
 * Central Administration.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages
{
    public class FileDownloadRequestTimeout : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.PlaceHolder phLicense;
        protected System.Web.UI.WebControls.PlaceHolder phContent;
        protected InputFormSection ifsWebApplication;
        protected InputFormControl ifcWebApplication;
        protected WebApplicationSelector webAppSelector;
        protected InputFormSection ifsRequestTimeout;
        protected InputFormControl ifcRequestTimeout;
        protected System.Web.UI.WebControls.TextBox txbRequestTimeout;
        protected System.Web.UI.WebControls.Button btnOk;
        protected System.Web.UI.WebControls.Button btnBack;

        /// <summary>
        /// Read from the selector on every access, so loading and saving both use whichever web
        /// application is selected at that moment.
        /// </summary>
        private SPWebApplication currentWebApp
        {
            get
            {
                return webAppSelector.CurrentItem;
            }
        }
        /// <summary>
        /// Set by OnInit and read by OnLoadComplete; it stays false if the license check does not
        /// pass.
        /// </summary>
        private bool hasLicense = false;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AttachEventHandlers();
            ConfigureTextControls();

            VLicense license = new VLicense();
            hasLicense = license.CheckLicense(phLicense);

            if (!hasLicense)
            {
                // With the content cleared and hasLicense false, OnLoadComplete never touches the
                // removed text box.
                phContent.Controls.Clear();
            }
        }

        /// <summary>
        /// Runs after button click events, so after Save the box shows the stored value, for
        /// example "90" for a 90-second timeout.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            if (hasLicense)
            {
                txbRequestTimeout.Text = currentWebApp.RequestManagementSettings.RequestTimeout.TotalSeconds.ToString();
            }
        }

        private void ConfigureTextControls()
        {
            this.ifsWebApplication.Title = "Web Application";
            this.ifsWebApplication.Description = "Select the Web Application which the changes are made for";
            this.ifsRequestTimeout.Title = "Request timeout";
            this.ifsRequestTimeout.Description = "Define the maximum time for request";
            this.ifcRequestTimeout.LabelText = "Type the request timeout in seconds";

            this.btnBack.Text = "Back";
            this.btnOk.Text = "Save";
        }

        private void AttachEventHandlers()
        {
            btnBack.Click += new EventHandler(this.OnClickBack);
            btnOk.Click += new EventHandler(this.OnClickOk);
        }

        /// <summary>
        /// Text like "90" becomes a 90-second TimeSpan; text that does not parse leaves the setting
        /// unchanged.
        /// </summary>
        void OnClickOk(object sender, EventArgs e)
        {
            double requestTimeoutText;
            if (Double.TryParse(txbRequestTimeout.Text, out requestTimeoutText))
            {
                TimeSpan settingTimeSpan = TimeSpan.FromSeconds(requestTimeoutText);
                currentWebApp.RequestManagementSettings.RequestTimeout = settingTimeSpan;
                // Update stores the changed settings; the assignment alone only changes the object
                // in memory.
                currentWebApp.RequestManagementSettings.Update();
            }
        }

        void OnClickBack(object sender, EventArgs e)
        {
            // Absolute URL of the Central Administration site's default zone.
            string responseUrl = SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            Response.Redirect(responseUrl);
        }
    }
}
