/*
 * Stores the unzip defaults that PriradorUnzipPage loads, either for one list or for the current
 * web. The first GET reads the stored options into the checkboxes. Save writes them back under the
 * current web's ID plus the list ID, or an empty list key, and both buttons then redirect to the
 * settings page chosen by Scope. SetLocalization runs in every OnLoad, before click events are
 * raised, so the redirect target is always set when a handler reads it.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.ZipUtility
{
    [CLSCompliant(false)]
    public class UnzipSettings : LayoutsPageBase
    {
        protected Panel pnMessage;
        protected Label lbMessage;
        protected Panel pnOptions;
        protected CheckBox cbOverwriteFiles;
        protected CheckBox cbRemoveArchiveAfterExtracting;
        protected CheckBox cbKeepOriginalCMTime;
        protected Panel pnButtons;
        protected Button btnSave;
        protected Button btnCancel;
        protected HyperLink hlBackToSettings;
        /// <summary>
        /// Reads the ListId query value; an absent or empty value gives Guid.Empty, and a malformed
        /// one makes the Guid constructor throw.
        /// </summary>
        private Guid ListId
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["ListId"]))
                    return new Guid(Request["ListId"]);
                else
                    return Guid.Empty;
            }
        }
        /// <summary>
        /// Defaults to "s" when no Scope is passed.
        /// </summary>
        private string Scope
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["Scope"]))
                    return Request["Scope"];
                else
                    return "s";
            }
        }
        
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            if (SPContext.Current.Web.UIVersion == 3)
            {
                MasterPageFile = "~/_layouts/simple.master";
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnSave.Click += new EventHandler(btnSave_Click);
        }

        /// <summary>
        /// A list ID selects list-level storage. Without one, only scope "s" saves at web level
        /// with an empty list key, so any other scope, such as "sc", saves nothing and just
        /// redirects.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            UnzipOptions sets = new UnzipOptions()
            {
                OF = cbOverwriteFiles.Checked,
                RA = cbRemoveArchiveAfterExtracting.Checked,
                KOCMT = cbKeepOriginalCMTime.Checked
            };
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb root = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    if (ListId != Guid.Empty)
                        PriradorRegistration.CreateUpdateUnzipOpt(root, SPContext.Current.Web.ID.ToString(), ListId.ToString(), sets);
                    else
                        if(Scope == "s")
                        PriradorRegistration.CreateUpdateUnzipOpt(root, SPContext.Current.Web.ID.ToString(), string.Empty, sets);
                }


            }
            // Passing true ends the response, so nothing after this runs.
            Response.Redirect(hlBackToSettings.NavigateUrl, true);
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect(hlBackToSettings.NavigateUrl, true);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            string culture = "1033.English";
            Loc.SetSafeThreadCulture(culture);
            SetLocalization();
            // Settings are read only on the first request, so a postback keeps the user's edits.
            if (IsPostBack)
                return;
            LoadSettings();
            
        }

        /// <summary>
        /// Chooses keys the same way as btnSave_Click, so the saved values are the ones shown. When
        /// nothing matches, or the scope is not "s" without a list, the checkboxes keep their
        /// defaults.
        /// </summary>
        private void LoadSettings()
        {
            UnzipOptions opts = null;

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb root = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    if (ListId != Guid.Empty)
                        opts = PriradorRegistration.GetUnzipOpt(root, SPContext.Current.Web.ID.ToString(), ListId.ToString());
                    else
                        if (Scope == "s")
                        opts = PriradorRegistration.GetUnzipOpt(root, SPContext.Current.Web.ID.ToString(), string.Empty);
                }


                if (opts != null)
                {
                    cbOverwriteFiles.Checked = opts.OF;
                    cbRemoveArchiveAfterExtracting.Checked = opts.RA;
                    cbKeepOriginalCMTime.Checked = opts.KOCMT;
                }
            }
        }

        private void SetLocalization()
        {
            cbOverwriteFiles.Text = Loc.ResourceString("OverwriteFiles");
            cbRemoveArchiveAfterExtracting.Text = Loc.ResourceString("DeleteArchive");
            cbKeepOriginalCMTime.Text = Loc.ResourceString("KeepOriginalCreatedTime");
            btnSave.Text = Loc.ResourceString("Save");
            btnCancel.Text = Loc.ResourceString("Cancel");
            hlBackToSettings.Text = Loc.ResourceString("BackToSettings");
            // Picks the back link. Scope "s" returns to the list's settings when a list ID is
            // present and to the web's settings otherwise; "sc" returns to the site collection's
            // settings; any other value falls back to the web's settings.
            switch (Scope)
            {
                case "s":
                    if (ListId != Guid.Empty)
                        hlBackToSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + ListId.ToString();
                    else
                        hlBackToSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/settings.aspx";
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
