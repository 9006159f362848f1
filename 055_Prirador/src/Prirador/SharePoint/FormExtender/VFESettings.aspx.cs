/*
 * Layout page that points its one hyperlink at the settings page of the list named by the ListId
 * request value, or back to the current web when no list is given.
 */
using System;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.BusinessData.SharedService;
namespace Prirador.SharePoint.FormExtender
{
    [CLSCompliant(false)]
    public class VFESettings : LayoutsPageBase
    {
        protected HyperLink hlListSettings;

        /// <summary>
        /// A missing ListId yields Guid.Empty, which sends OnLoad to the home-site branch; a value
        /// that is not a GUID makes the Guid constructor throw.
        /// </summary>
        private Guid ListId {
            get {
                if (Request["ListId"] != null) {
                    return new Guid(Request["ListId"]);
                }
                else return Guid.Empty;
            }
        }

        protected override void OnLoad(EventArgs e) {
            if (ListId != Guid.Empty) {
                {
                        SPWeb web = SPContext.Current.Web;
                        hlListSettings.Text = "List settings";
                        // The GUID is written in its default hyphenated form after the current
                        // web's URL.
                        hlListSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + ListId.ToString();
                    }
            }
            else {
                hlListSettings.Text = "Return to home site";
                hlListSettings.NavigateUrl = SPContext.Current.Web.Url;
            }
            // Called after the link is set, so base page loading sees the finished link.
            base.OnLoad(e);
        }
    }
}
