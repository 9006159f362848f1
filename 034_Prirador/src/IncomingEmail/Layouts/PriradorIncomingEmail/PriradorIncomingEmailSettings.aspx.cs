/*
 * Code-behind for the settings page. Each load runs the license check with notices placed in
 * phInnerControl, then calls EmailBoxList.GetCurrentSiteBoxList.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using System.Security.Principal;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.IncomingEmail;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace IncomingEmail.Layouts.PriradorIncomingEmail
{
    public class PriradorIncomingEmailSettings : LicensePageBase
    {

        protected HyperLink hlHome;
        protected HyperLink hlSiteSettings;
        protected PlaceHolder phInnerControl;

        protected void Page_Load(object sender, EventArgs e)
        {
            VLicense vl = new VLicense();
            vl.CheckLicense(this, phInnerControl, true);
            // Called for its effect only; its result is dropped, as is the license check's.
            EmailBoxList.GetCurrentSiteBoxList();
        }
    }
}
