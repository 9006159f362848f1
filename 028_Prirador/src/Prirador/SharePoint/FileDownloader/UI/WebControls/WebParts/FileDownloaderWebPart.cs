/*
 * Web part that hosts the bulk downloader user control. On each load it first reconciles the
 * folder ID with the folder URL, and the view ID with the view name. It then checks that the
 * source list and folder exist. If either is missing it shows a link to open the tool pane;
 * otherwise it loads BulkDownloaderControl into a panel and passes it the source site, list, view,
 * folder and redirect settings. An exception in CreateChildControls or OnLoad replaces all child
 * controls with the exception message and sets a flag, and both methods then do nothing further on
 * this instance. In design mode, in preview, and on toolpane.aspx requests the hosted control is
 * not built.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Prirador.Helpers;
using Prirador.SharePoint.FilterExpression;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileDownloader.UI.WebControls.WebParts
{
    [Guid("9A081DC2-7C3C-4274-B473-68BEB780A7A5")]
    public class FileDownloaderWebPart : BulkBaseWebPart
    {
        /// <summary>
        /// RenderContents casts the loaded control to BulkDownloaderControl. If the .ascx does not
        /// inherit that type, the cast throws and the error message is shown instead.
        /// </summary>
        private const string _controlToLoad = "~/_controltemplates/Prirador.SharePoint.FileDownloader/BulkDownloaderControl.ascx";
        /// <summary>
        /// One panel, ID "pnlVTC", is created on first use and cleared on later calls, so content
        /// is replaced rather than added twice.
        /// </summary>
        protected Panel pnl;

        /// <summary>
        /// Set only by showErrorMessage. Once it is true, CreateChildControls and OnLoad skip their
        /// work so the error text stays the only content.
        /// </summary>
        bool IsHaveErrors = false;
        /// <summary>
        /// CreateEditorParts copies this value into the editor's ShowOnlyLibraries; here it is
        /// always false.
        /// </summary>
        public override bool ShowOnlyLibrariesInEditToolPart
        {
            get
            {
                return false;
            }
        }

        public FileDownloaderWebPart()
        {
            // WebPartExportMode.All lets every property be written when the web part is exported,
            // including properties marked sensitive.
            this.ExportMode = WebPartExportMode.All;
        }

        protected override void CreateChildControls()
        {
            if (!IsHaveErrors)
            {
                try
                {
                    // isDesignMode may add a placeholder div before it returns true. The early
                    // return then skips base.CreateChildControls.
                    if (isDesignMode())
                        return;
                    base.CreateChildControls();
                }
                catch (Exception ex)
                {
                    showErrorMessage(ex);
                }
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            if (!IsHaveErrors)
            {
                try
                {
                    base.OnLoad(e);
                    // The hosted control is built from OnLoad on every request, including
                    // postbacks. An exception from either call ends in showErrorMessage.
                    RenderContents();
                }
                catch (Exception ex)
                {
                    showErrorMessage(ex);
                }
            }
        }

        private void showErrorMessage(Exception ex)
        {
            IsHaveErrors = true;
            // Clearing Controls first removes anything already built, such as the panel or loaded
            // control, so only the message is rendered.
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(ex.Message));
        }

        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> editorCollection = new List<EditorPart>();
            // The editor's ID is derived from this web part's ID. For example, "WebPart1" gives
            // "WebPart1EDataSource".
            BulkDownloaderEditorPart editor = new BulkDownloaderEditorPart(this.ID + "EDataSource", "Data source");
            editor.ShowOnlyLibraries = ShowOnlyLibrariesInEditToolPart;
            editor.UseFullMode = true;
            editor.CollapseState = PartChromeState.Normal;
            editorCollection.Add(editor);
            return new EditorPartCollection(editorCollection);
        }

        public override ToolPart[] GetToolParts()
        {
            // The array holds the custom property tool part first and the standard WebPartToolPart
            // second.
            ToolPart[] parts = new ToolPart[2];
            WebPartToolPart wptp = new WebPartToolPart();
            CustomPropertyToolPart custom = new CustomPropertyToolPart();
            parts[0] = custom;
            parts[1] = wptp;
            return parts;

        }

        internal override void RenderContents()
        {
            if (isDesignMode())
                return;

            // This runs before the existence checks so that an ID derived from a URL or view name
            // is already set when those checks run.
            setIDsFromUrl();

            // The list ID is passed to IsListExists and the folder ID to IsListItemExists;
            // rendering stops unless both checks pass.
            var listExists = Prirador.Helpers.FileDownloaderHelper.IsListExists(ActualSourceSiteUrl, SourceListId);
            var listItemExists = Prirador.Helpers.FileDownloaderHelper.IsListItemExists(ActualSourceSiteUrl, SourceFolderId);

            // The panel is recreated or emptied and left holding only the tool-pane link. That
            // link embeds this web part's ID, and rendering stops there.
            if (!listExists || !listItemExists)
            {
                if (pnl == null)
                {
                    pnl = new Panel();
                    pnl.ID = "pnlVTC";
                    this.Controls.Add(pnl);
                }
                else
                {
                    pnl.Controls.Clear();
                }
                pnl.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a> and then select list.<p/></div>"));
                this.Controls.Add(pnl);

                return;
            }

            //load control
            Prirador.SharePoint.FileDownloader.BulkDownloaderControl documentTemplateControl = (BulkDownloaderControl)Page.LoadControl(_controlToLoad);

            documentTemplateControl.ID = "vtc";

            documentTemplateControl.SourceSiteUrl = ActualSourceSiteUrl;
            // A null or empty ID string maps to Guid.Empty. A non-empty string that is not a valid
            // GUID makes new Guid throw, and OnLoad turns that into the error message.
            documentTemplateControl.SourceListId = string.IsNullOrEmpty(SourceListId) ? Guid.Empty : new Guid(SourceListId);
            documentTemplateControl.SourceListViewId = string.IsNullOrEmpty(SourceViewId) ? Guid.Empty : new Guid(SourceViewId);
            documentTemplateControl.SourceFolderId = string.IsNullOrEmpty(SourceFolderId) ? Guid.Empty : new Guid(SourceFolderId);
            documentTemplateControl.RedirectUrl = RedirectUrl;

            documentTemplateControl.IsDialogMode = false;

            if (pnl == null)
            {
                pnl = new Panel();
                pnl.ID = "pnlVTC";
                this.Controls.Add(pnl);
                pnl.Controls.Add(documentTemplateControl);
            }
            else
            {
                pnl.Controls.Clear();
                pnl.Controls.Add(documentTemplateControl);
            }
            // IsDataBound is reset only on the first request. On postbacks the control keeps
            // whatever value it already has.
            if (!Page.IsPostBack)
                documentTemplateControl.IsDataBound = false;
        }

        /// <summary>
        /// Keeps two pairs in step. If the folder URL is empty, it is filled from the folder ID;
        /// otherwise the folder ID is taken from the URL, so the URL wins. If the view name is
        /// empty, it is read from the list and view IDs; otherwise the view ID is looked up by name
        /// in the list. Each lookup opens and disposes its own SPSite and SPWeb. Every exception is
        /// swallowed, so a missing folder, list or view, or a bad GUID, leaves the values
        /// unchanged. Example: view name "All Documents" with a valid list ID sets SourceViewId to
        /// that view's ID.
        /// </summary>
        void setIDsFromUrl()
        {
            if (String.IsNullOrEmpty(SourceFolderUrl))
            {
                try
                {
                    using (SPSite site = new SPSite(ActualSourceSiteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPFolder fld = web.GetFolder(SourceFolderId);
                            // A folder that does not exist leaves SourceFolderUrl empty, and the
                            // folder ID is kept as it is.
                            if (fld.Exists)
                                SourceFolderUrl = fld.Url;
                        }
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    using (SPSite site = new SPSite(ActualSourceSiteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPFolder fld = web.GetFolder(SourceFolderUrl);
                            if (fld.Exists)
                                SourceFolderId = fld.UniqueId.ToString();
                        }
                    }
                }
                catch { }
            }



            if (String.IsNullOrEmpty(SourceViewName))
            {
                try
                {
                    using (SPSite site = new SPSite(ActualSourceSiteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            // new Guid throws on a null or empty SourceViewId, and the empty catch
                            // below absorbs it. A Guid.Empty view ID leaves the name empty.
                            if (!Guid.Empty.Equals(new Guid(SourceViewId)))
                                SourceViewName =
                                    web.Lists[new Guid(SourceListId)].Views[new Guid(SourceViewId)].Title;
                        }
                    }
                }
                catch { }
            }
            else
            {
                try
                {
                    using (SPSite site = new SPSite(ActualSourceSiteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            if (!String.IsNullOrEmpty(SourceViewName))
                                SourceViewId =
                                    web.Lists[new Guid(SourceListId)].Views[SourceViewName].ID.ToString();
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true in three cases. The first is the designer's DesignMode, which adds a
        /// "Design Mode" notice div. The second is hosting inside WebPartPreview, which adds a
        /// preview image. The third is a request path containing "toolpane.aspx", which adds
        /// nothing. Both callers stop building the control when it returns true.
        /// </summary>
        bool isDesignMode()
        {
            if (this.DesignMode)
            {
                HtmlGenericControl div = new HtmlGenericControl("div");
                div.ID = "divDesignMode";
                div.InnerHtml =
                        string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Design Mode");
                this.Controls.Add(div);
                return true;
            }

            if (Parent is WebPartPreview)
            {
                HtmlGenericControl div = new HtmlGenericControl("div");
                div.ID = "divDesignMode";
                div.InnerHtml = String.Format("<img alt='{0}' title='{0}' src='{1}' border='0' />", "Prirador WebPart Preview",
                    this.ResolveClientUrl("~/_layouts/images/Prirador.SharePoint.FileDownloader/Preview.PNG"));
                this.Controls.Add(div);
                return true;
            }

            // This is a case-sensitive substring test on the path, so "ToolPane.aspx" does not
            // match.
            if (this.Page.Request.Url.AbsolutePath.Contains("toolpane.aspx"))
                return true;

            return false;
        }
    }
}
