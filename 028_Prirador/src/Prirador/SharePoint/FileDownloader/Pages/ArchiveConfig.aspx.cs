/*
 * Code-behind for the archive options layouts page. Its only work is filling six literal controls
 * with localized text, so the labels come from resources rather than the markup.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.Pages
{
    public class ArchiveConfig : LayoutsPageBase
    {
        /// <summary>
        /// ASP.NET binds these protected fields to the markup controls with the same IDs, so
        /// renaming a field requires renaming its control too.
        /// </summary>
        protected Literal ltArchiveName;
        protected Literal lTKeepFolderStructure;
        protected Literal ltChekout;
        protected Literal ltButtonApply;
        protected Literal ltOptionsPageTitleInTitleArea2;
        protected Literal ltOptionsPageTitleInTitleArea1;
        /// <summary>
        /// Labels are set in OnInit so they are in place before the page renders; base.OnInit is
        /// called first.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Both title areas get the same Archive_Options text.
            ltOptionsPageTitleInTitleArea1.Text = "Archive_Options".GetLocalizedString();
            ltOptionsPageTitleInTitleArea2.Text = "Archive_Options".GetLocalizedString();
            ltArchiveName.Text = "Archive_Name".GetLocalizedString();
            lTKeepFolderStructure.Text = "Archive_Structure".GetLocalizedString();
            ltChekout.Text = "Archive_Chekout".GetLocalizedString();
            ltButtonApply.Text = "Apply".GetLocalizedString();
        }
    }
}
