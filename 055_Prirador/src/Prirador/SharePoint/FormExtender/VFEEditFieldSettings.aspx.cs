/*
 * Code-behind for a layouts page that creates or edits one field-settings entry of a list. On load
 * it reads Id and ListId from the query string. It points two links at the list's settings page
 * and at the form extender settings page. It then sets both title literals to an editing or
 * creating heading.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Resources;
using Microsoft.SharePoint.Security;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FormExtender
{
    [CLSCompliant(false)]
    public class VFEEditFieldSettings : LayoutsPageBase
    {
        protected HyperLink hlListSettings;
        protected HyperLink hlFormExtenderSettings;
        protected Literal ltPageTitle;
        protected Literal ltPageTitle2;

        /// <summary>
        /// A missing Id yields -1; a non-numeric value makes Int32.Parse throw.
        /// </summary>
        public int Id
        {
            get
            {
                if (Request["Id"] != null)
                {
                    return Int32.Parse(Request["Id"]);
                }
                return -1;
            }
        }

        /// <summary>
        /// A missing ListId yields Guid.Empty; a malformed value makes the Guid constructor throw.
        /// </summary>
        public Guid ListId
        {
            get
            {
                if (Request["ListId"] != null)
                {
                    return new Guid(Request["ListId"]);
                }
                return Guid.Empty;
            }
        }



        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            using (SPSite curSite = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb curWeb = curSite.OpenWeb())
                {

                    string listUrl = "";
                    string fesettingsUrl = "";
                    string pageTitleText = "";

                    // Both links are built from the current web's URL plus ListId, so each target
                    // page opens for the same list.
                    listUrl = SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + (ListId.ToString());
                    fesettingsUrl = SPContext.Current.Web.Url + "/_layouts/15/PriradorFormExtender/VFESettings.aspx?ListId=" + (ListId.ToString());

                    // An Id of 0 or the -1 default means a new entry; for example Id=5 gives
                    // "Editing field settings".
                    if (Id > 0)
                    {
                        pageTitleText = "Editing field settings";
                    }
                    else
                    {
                        pageTitleText = "Creating field settings";
                    }

                    hlListSettings.NavigateUrl = listUrl;
                    hlFormExtenderSettings.NavigateUrl = fesettingsUrl;
                    // The chained assignment gives both literals the same heading.
                    ltPageTitle.Text = ltPageTitle2.Text = pageTitleText;
                }
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
    }
}
