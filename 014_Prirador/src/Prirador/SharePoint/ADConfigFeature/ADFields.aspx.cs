/*
 * Code-behind for a layouts page that only site administrators may open. On load it rejects anyone
 * else with an exception, then points its three navigation links at the site collection's root
 * web, that web's settings page and the ADSettings layouts page.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.DirectoryServices;

namespace Prirador.SharePoint.ADConfigFeature
{
    [CLSCompliant(false)]
    public class ADFields : LayoutsPageBase
    {
        protected global::System.Web.UI.WebControls.HyperLink hlHome;
        protected global::System.Web.UI.WebControls.HyperLink hlSiteSettings;
        protected global::System.Web.UI.WebControls.HyperLink hlSettingsPage;
        protected void Page_Load(object sender, EventArgs e)
        {
            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin == false)
            {
                throw new Exception("Access Denied");
            }

            SPWeb web = SPContext.Current.Site.RootWeb;
            if (web != null)
            {
                hlHome.NavigateUrl = web.Url;
                hlSiteSettings.NavigateUrl = web.Url + "/_layouts/settings.aspx";
                hlSettingsPage.NavigateUrl = web.Url + "/_layouts/15/ADConfigFeature/ADSettings.aspx";
                // The home link shows the root web's Name, and uses the literal "Home" when Name
                // is null or empty.
                if (!string.IsNullOrEmpty(web.Name))
                {
                    hlHome.Text = web.Name;
                }
                else
                {
                    hlHome.Text = "Home";
                }
            }
        }  
    }
}
