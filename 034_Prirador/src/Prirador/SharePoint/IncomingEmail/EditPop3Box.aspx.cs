/*
 * Host page for the mailbox edit form. On every load it points the breadcrumb links at the site's
 * root web, settings page and incoming email settings page, and runs the LicensePageBase check
 * against the inner placeholder. It then sets the action label, page title and second title label
 * to "Editing" when an ID is in the query string, or to "Creating" otherwise.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.IncomingEmail
{
    public class EditPop3Box : LicensePageBase
    {
        protected Label lbActionName;
        protected Label lbPageTitle2;
        protected HyperLink hlHome;
        protected HyperLink hlSiteSettings;
        protected HyperLink hlSettingsPage;
        protected PlaceHolder phInnerControl;

        protected override void OnLoad(EventArgs e)
        {
            hlHome.NavigateUrl = SPContext.Current.Site.RootWeb.Url;
            hlSiteSettings.NavigateUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/settings.aspx";
            hlSettingsPage.NavigateUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx";
            CheckLicense(this, phInnerControl, true);

            if (Request["ID"] != null)
            {
                lbActionName.Text = base.Title = lbPageTitle2.Text = "Editing E-mail Box";
            }
            else
            {
                lbActionName.Text = base.Title = lbPageTitle2.Text = "Creating E-mail Box";
            }
        }
    }
}
