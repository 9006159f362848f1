/*
 * Settings page where a user picks the unzip options for the current web, or for one of its lists,
 * and stores them through ListStore. On every load the labels and the back link are localized and
 * set from the ListId and Scope query values. On the first load the saved options fill the three
 * check boxes. Save packs the boxes into an UnzipOptions and stores it in the root web of the site
 * collection, keyed by the current web ID plus the list ID, or plus an empty string for web scope.
 * It then redirects to the back link; Cancel only redirects.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility
{
    public class UnzipSettings : LayoutsPageBase
    {
        protected HyperLink hlBackToSettings;
        protected Panel pnMessage;
        protected Label lbMessage;
        protected Panel pnOptions;
        protected CheckBox cbOverwriteFiles;
        protected CheckBox cbRemoveArchiveAfterExtracting;
        protected CheckBox cbKeepOriginalCMTime;
        protected Panel pnButtons;
        protected Button btnSave;
        protected Button btnCancel;

        //Setup our page UI
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);           
            // Webs still on UI version 3 get the simple master page. This has to happen in
            // PreInit, the last point at which ASP.NET lets a page change its master page.
            if (SPContext.Current.Web.UIVersion == 3) Page.MasterPageFile = "~/_layouts/simple.master";
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            
            // Handlers are attached in Init so they are in place before ASP.NET raises postback
            // events, which it does after Load.
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnSave.Click += new EventHandler(btnSave_Click);
        }

        /// <summary>
        /// Click events run after OnLoad, so InitLocals has already set
        /// hlBackToSettings.NavigateUrl by the time this handler redirects to it.
        /// </summary>
        void btnSave_Click(object sender, EventArgs e)
        {
            UnzipOptions opt = new UnzipOptions() 
            {
                OverwriteFiles = cbOverwriteFiles.Checked,
                RemoveArchive = cbRemoveArchiveAfterExtracting.Checked,
                KeepOriginalCmTime = cbKeepOriginalCMTime.Checked,
            };
            //Use some special SP objects to open our website and bind data to settings list in DB
            using (var site = new SPSite(SPContext.Current.Site.ID))
            {
                // A new SPSite is built from the current site ID so that it and the root web can
                // be disposed here without touching the context objects. The options are always
                // stored in the root web, whichever web the page runs in.
                using (var web = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    // A list ID selects list-level options. Without one, only scope "s" saves
                    // web-level options under an empty list key, and any other scope saves
                    // nothing.
                    if (ListId != Guid.Empty)
                    {
                        ListStore.SaveOptions(web, SPContext.Current.Web.ID.ToString(), ListId.ToString(), opt);
                    }
                    else
                    {
                        if (Scope == "s")
                        {
                            ListStore.SaveOptions(web, SPContext.Current.Web.ID.ToString(), String.Empty, opt);
                        }
                    }
                }
            }
            //Return to the settings page
            Response.Redirect(hlBackToSettings.NavigateUrl, true);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            //Same as above but without any DB action
            Response.Redirect(hlBackToSettings.NavigateUrl, true);
        }

        //Get current list id
        private Guid ListId
        {
            get
            {
                // A ListId value that is not a valid GUID makes the Guid constructor throw a
                // FormatException. A missing or empty value means no list.
                if (!String.IsNullOrEmpty(Request["ListId"]))
                    return new Guid(Request["ListId"]);
                else
                    return Guid.Empty;
            }
        }

        //Get current scope
        private string Scope
        {
            get
            {
                // A missing Scope counts as "s", the web scope, so a bare page URL behaves like
                // the web-level settings page.
                if (!String.IsNullOrEmpty(Request["Scope"]))
                    return Request["Scope"];
                else
                    return "s";
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The resource set is fixed on every request before InitLocals reads any strings.
            ZipUtilityHelper.SetCurrentLocalization("1033.English");
            InitLocals();

            // fill in controls
            if (!IsPostBack)
            {
                // Loading saved values only on the first request keeps a postback's check box
                // states from being overwritten before Save reads them.
                SetupControlsValues();
            }
        }

        /// <summary>
        /// Uses the same key choice as btnSave_Click, so the page loads what it saves. When nothing
        /// is stored, or the scope is neither a list nor "s", opt stays null and the boxes keep
        /// their current state.
        /// </summary>
        private void SetupControlsValues()
        {
            UnzipOptions opt = null;
            using (var site = new SPSite(SPContext.Current.Site.ID))
            {
                using (var web = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    if (ListId != Guid.Empty)
                    {
                        opt = ListStore.LoadOptions(web, SPContext.Current.Web.ID.ToString(), ListId.ToString());
                    }
                    else
                    {
                        if (Scope == "s")
                        {
                            opt = ListStore.LoadOptions(web, SPContext.Current.Web.ID.ToString(), String.Empty);
                        }
                    }
                    if (opt != null)
                    {
                        cbOverwriteFiles.Checked = opt.OverwriteFiles;
                        cbRemoveArchiveAfterExtracting.Checked = opt.RemoveArchive;
                        cbKeepOriginalCMTime.Checked = opt.KeepOriginalCmTime;
                    }
                }
            }
        }

        private void InitLocals()
        {
            cbOverwriteFiles.Text = ZipUtilityHelper.GetCurrentResource("OverwriteFiles");
            cbRemoveArchiveAfterExtracting.Text = ZipUtilityHelper.GetCurrentResource("DeleteArchive");
            cbKeepOriginalCMTime.Text = ZipUtilityHelper.GetCurrentResource("KeepOriginalCreatedTime");

            btnSave.Text = ZipUtilityHelper.GetCurrentResource("Save");
            btnCancel.Text = ZipUtilityHelper.GetCurrentResource("Cancel");

            hlBackToSettings.Text = ZipUtilityHelper.GetCurrentResource("BackToSettings");
            // For example, Scope "s" with a ListId links to listedit.aspx?List={id} on the current
            // web. "sc" links to the site collection's settings page, and any other scope falls
            // back to the current web's settings page.
            switch (Scope)
            {
                case "s":
                    if (ListId != Guid.Empty)
                    {
                        hlBackToSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + ListId.ToString();
                    }
                    else
                    {
                        hlBackToSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/settings.aspx";
                    }
                    break;
                case "sc":
                    hlBackToSettings.NavigateUrl = SPContext.Current.Site.Url + "/_layouts/settings.aspx";
                    break;
                default:
                    hlBackToSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/settings.aspx";
                    break;
            }


        }
    }
}
