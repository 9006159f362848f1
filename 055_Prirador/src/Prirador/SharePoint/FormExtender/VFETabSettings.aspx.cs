/*
 * Sets one hyperlink on a SharePoint layouts page: with a ListId request value it points to that
 * list's settings page under the current web, otherwise to the current web's root URL.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Web.UI.HtmlControls;


namespace Prirador.SharePoint.FormExtender
{
    public class VFETabSettings : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.HyperLink hlListSettings;

        private Guid ListId
        {
            get
            {
                // The request indexer searches the query string, form, cookies and server
                // variables, and a value that is not a GUID makes the Guid constructor throw.
                if (Request["ListId"] != null)
                    return new Guid(Request["ListId"]);
                else
                    return Guid.Empty;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (ListId != Guid.Empty)
            {
                SPWeb web = SPContext.Current.Web;
                {
                    hlListSettings.Text = "List settings";
                    // Each ListId access reads and parses the request value again.
                    hlListSettings.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + ListId.ToString();
                }
            }
            else
            {
                hlListSettings.Text = "Return to home site";
                hlListSettings.NavigateUrl = SPContext.Current.Web.Url;
            }
            base.OnLoad(e);
        }
    }
}
