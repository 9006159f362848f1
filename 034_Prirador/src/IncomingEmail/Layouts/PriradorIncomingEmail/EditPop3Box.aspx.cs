/*
 * Code-behind for the page that creates or edits an e-mail box. Each load points three navigation
 * links at pages under the site collection's root web and runs the inherited license check, which
 * puts any notices at the top of phInnerControl. The page heading and title then depend on whether
 * an ID was supplied.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using System.Security.Principal;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.IncomingEmail;
namespace IncomingEmail.Layouts.PriradorIncomingEmail
{
    public class EditPop3Box : LicensePageBase
    {
        protected HyperLink hlHome;
        protected HyperLink hlSiteSettings;
        protected HyperLink hlSettingsPage;
        protected Label lbActionName;
        protected Label lbPageTitle2;
        protected PlaceHolder phInnerControl;
        protected void Page_Load(object sender, EventArgs e)
        {
            this.hlHome.NavigateUrl = SPContext.Current.Site.RootWeb.Url;
            this.hlSiteSettings.NavigateUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/15/settings.aspx";
            this.hlSettingsPage.NavigateUrl = SPContext.Current.Site.RootWeb.Url + "/_layouts/15/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx";
            VLicense vl = new VLicense();
            // With withAdd true the check writes its notices into phInnerControl, and its result
            // is ignored, so the page still renders when no license is found.
            vl.CheckLicense(this, phInnerControl, true);
            // Request looks through the query string, form, cookies and server variables, so an ID
            // from any of them switches the page to edit wording.
            if (Request["ID"] != null)
            {
                this.lbActionName.Text = this.Title = lbPageTitle2.Text = "Editing E-mail Box";
            }
            else
            {
                this.lbActionName.Text = this.Title = lbPageTitle2.Text = "Creating E-mail Box";
            }
        }
    }
}
