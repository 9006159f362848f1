/*
 * Sets the target of the page's single hyperlink. If the request carries a ListId, the link goes
 * to that list's settings page. Otherwise it goes back to the current site. The link is set before
 * the base OnLoad runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FormExtender
{
    public class VFEValidators : LayoutsPageBase
    {
        protected HyperLink hlListSettings;

        #region Get current list Id
        /// <summary>
        /// Get current list id from Query String paramaters
        /// </summary>
        private Guid ListId
        {
            // Read from the request on every access. A missing ListId gives Guid.Empty, and a
            // value that is not GUID text makes the Guid constructor throw.
            get //get
            {
                if (Request["ListId"] != null)
                {
                    return new Guid(Request["ListId"]);
                }
                return Guid.Empty;
            }//get
        }
        #endregion Get current list Id

        protected override void OnLoad(EventArgs e)
        {
            if (this.ListId != Guid.Empty)
            {
                SPWeb spWebCurrent = SPContext.Current.Web;
                {
                    this.hlListSettings.Text = "List settings";
                    // Built from the current web URL, for example "<web
                    // url>/_layouts/15/listedit.aspx?List=<list guid>".
                    this.hlListSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + this.ListId.ToString();
                }
            }
            else
            {
                this.hlListSettings.Text = "Return to home site";
                this.hlListSettings.NavigateUrl = SPContext.Current.Web.Url;
            }

            base.OnLoad(e);
        }
    }//Prirador.SharePoint.FormExtender.VFEValidators
}//namespace Prirador.SharePoint.FormExtender
