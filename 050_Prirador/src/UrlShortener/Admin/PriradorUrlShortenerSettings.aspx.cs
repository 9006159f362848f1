/*
 * Central Administration page where an administrator picks the farm web application that hosts
 * short URLs for a chosen web application, plus a farm-wide default. If CheckLicense in OnInit
 * fails, the form is cleared. Click handlers run before OnLoadComplete. So btnOk_Click reads and
 * saves the chosen values first, and OnLoadComplete then rebuilds both drop-downs from the stored
 * settings. The ConfigManager is built lazily for the web application picked in webAppSelector and
 * then kept for the rest of the request.
 */
using System;
using System.Web.UI.WebControls;
using Prirador.UrlShortener.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Prirador.UrlShortener.Admin
{
    public partial class PriradorUrlShortenerSettings : LicensePageBase
    {
        /// <summary>
        /// Bound to the web application in webAppSelector. It stays null until OnLoadComplete or
        /// btnOk_Click creates it.
        /// </summary>
        private ConfigManager _configManager;

        /// <summary>
        /// Each read returns a new item, so each drop-down gets its own instance. Its empty value
        /// is what FindByValue(string.Empty) finds when the stored URL is not in the list.
        /// </summary>
        private ListItem notSelectedItem
        {
            get { return new ListItem("Not selected",string.Empty); }
        }

        #region Events

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            AddSubscriptions();
            AddLocalization();
            var licensed = CheckLicense(phLicense);
            if (!licensed)
            {
                phContent.Controls.Clear();
            }
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            if (_configManager == null)
            {
                _configManager = new ConfigManager(webAppSelector.CurrentItem);
            }
            MakeControls();
        }

        #endregion

        private void MakeControls()
        {
            BindWebAppDropDownList(ddlWebApp, _configManager.GetShortUrl());
            BindWebAppDropDownList(ddlDefaultWebApp, ConfigManager.GetDefaultShortUrl());
        }

        private void BindWebAppDropDownList(DropDownList ddl, string currentValue)
        {
            // The list is cleared first because binding runs on every request, postbacks included.
            ddl.Items.Clear();
            var farm = SPFarm.Local;
            var service = farm.Services.GetValue<SPWebService>(string.Empty);
            var webApps = service.WebApplications;
            // "Not selected" is always first, so with no stored value the list shows it as the
            // default selection.
            ddl.Items.Add(notSelectedItem);
            foreach (SPWebApplication ws in webApps)
            {
                ddl.Items.Add(new ListItem(ws.Name, ws.GetResponseUri(SPUrlZone.Default).AbsoluteUri));
            }
            if (!string.IsNullOrEmpty(currentValue))
            {
                ddl.ClearSelection();
                var currentItem = ddl.Items.FindByValue(currentValue);
                if (currentItem != null)
                {
                    currentItem.Selected = true;
                }
                else
                {
                    // A stored URL that matches no current web application falls back to "Not
                    // selected".
                    var notSelected = ddl.Items.FindByValue(string.Empty);
                    notSelected.Selected = true;
                }
            }
        }

        #region Handlers

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Redirect();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            var defaultWebAppUrl = ddlDefaultWebApp.SelectedValue;
            var newWebAppUrl = ddlWebApp.SelectedValue;
            if (_configManager == null)
            {
                _configManager = new ConfigManager(webAppSelector.CurrentItem);
            }
            // The old values must be read before SetShortUrl and SetDefaultShortUrl overwrite
            // them, so they can go to AddWebAppUrlForDeactivate.
            var oldWebAppUrl = _configManager.GetShortUrl();
            var oldDefaultWebAppUrl = ConfigManager.GetDefaultShortUrl();

            var manager = new WebAppFeatureManager();
            manager.AddWebAppUrlForDeactivate(oldWebAppUrl);
            manager.AddWebAppUrlForDeactivate(oldDefaultWebAppUrl);

            _configManager.SetShortUrl(newWebAppUrl);
            ConfigManager.SetDefaultShortUrl(defaultWebAppUrl);

            // A "Not selected" choice reaches these calls as an empty string.
            manager.AddWebAppUrlForActivate(newWebAppUrl);
            manager.AddWebAppUrlForActivate(defaultWebAppUrl);
            manager.Run();

        }

        #endregion

        #region Initialize

        private void AddLocalization()
        {
            ifsWebApplication.Title = "Web Application";
            ifsWebApplication.Description = "Select the Web Application for which to change the settings.";
            ifsShortUrl.Title = "Short URL Web Application";
            ifsShortUrl.Description = "Specify the web application to host the short URLs on.";
            ifcShortUrl.LabelText = "Short URL for this web application:";
            ifsDefaultShortUrl.Title = "Default Short URL";
            ifsDefaultShortUrl.Description = "Will be used by other Web Applications that don’t have anything specified.";
            ifcDefaultShortUrl.LabelText = "Default Short URL:";
            btnOk.Text = "Ok";
            btnCancel.Text = "Back"; 
        }

        private void AddSubscriptions()
        {
            btnOk.Click += new EventHandler(btnOk_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
        }
        
        #endregion

        private void Redirect()
        {
            // Returns to applications.aspx under the Central Administration site's Default-zone
            // URL.
            var baseUrl = SPAdministrationWebApplication.Local.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            var redirectUrl = baseUrl + "applications.aspx";
            Response.Redirect(redirectUrl);
        }

    }
}
