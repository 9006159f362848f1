/*
 * Code-behind for the new schedule page. It builds the breadcrumb trail as HTML: a link to the
 * current web, then a link to the scheduler page, joined by newlines. Titles and URLs are encoded
 * before they are inserted.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.WorkflowScheduler.Helpers;
using System.Collections.Generic;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;
using System.Linq;

namespace Prirador.SharePoint.WorkflowScheduler
{
    public class NewSchedule : LicensePageBase
    {
        protected System.Web.UI.WebControls.PlaceHolder phInnerControl1;

        protected void Page_Load(object sender, EventArgs e)
        {            
        }      

        public string GetFolderBreadcrumbsHtml()
        {
            string html = "";
            try
            {
                var web = SPContext.Current.Web;

                var breadcrumbsList = new List<string>();

                AppendFolderName(breadcrumbsList, web.Url, web.Title);

                // Reverse runs before the scheduler entry is added, so that entry always ends up
                // last.
                breadcrumbsList.Reverse();
                AppendFolderName(breadcrumbsList, "WorkflowScheduler.aspx", "Prirador SharePoint Workflow Scheduler");

                html = String.Join(Environment.NewLine, breadcrumbsList.ToArray());
            }
            catch{}
            return html;
        }

        private static void AppendFolderName(List<string> breadcrumbsList, string webUrl, string nameResourceId)
        {
            // Every entry ends with a ">" separator span, the last one included. The URL is
            // attribute-encoded and the title HTML-encoded.
            breadcrumbsList.Add("<span>" +
                              String.Format("<a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a>",
                                  SPHttpUtility.HtmlUrlAttributeEncode(webUrl),
                                  SPHttpUtility.HtmlEncode(nameResourceId)) +
                              "</span><span> &gt; </span>");
        }

    }
}
