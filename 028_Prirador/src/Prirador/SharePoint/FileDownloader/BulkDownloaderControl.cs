/*
 * Lets a user pick items of a SharePoint list or library in a tree and download them as one zip
 * archive. Settings arrive through ViewState-backed properties; on the first licensed load they
 * are copied into the view dropdown and the tree, and later postbacks reuse that state. The
 * download button clears the response, names the archive, and builds it either in a temporary file
 * that is then streamed out in chunks or directly on the response stream. ZipFolder walks the
 * checked ids, sending folders through RecursiveFolderAdd and files through RecursiveFileAdd or
 * RecursiveFileAddUnmanaged, and CloseDialog then ends the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using Prirador.SharePoint;
using Prirador.Helpers;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileDownloader
{
    public partial class BulkDownloaderControl : System.Web.UI.UserControl
    {
        #region Properties

        /// <summary>
        /// Kept in ViewState so it survives postbacks; it stays false until BindControlWithValues
        /// has run once, which keeps OnLoad from clearing and refilling the view dropdown on every
        /// postback.
        /// </summary>
        public bool IsDataBound
        {
            get { if (ViewState["IsDataBound"] == null) return false;return (bool)ViewState["IsDataBound"]; }
            set { ViewState["IsDataBound"] = value; }
        }

        /// <summary>
        /// Like the other settings below, this is stored in ViewState and persists across
        /// postbacks; a missing value reads as string.Empty, and the Guid properties read as
        /// Guid.Empty.
        /// </summary>
        public string SourceSiteUrl
        {
            get { if (ViewState["SourceSiteUrl"] != null) return ViewState["SourceSiteUrl"].ToString(); return string.Empty; }
            set { ViewState["SourceSiteUrl"] = value; }
        }

        public Guid SourceListId
        {
            get { if (ViewState["SourceListId"] == null) return Guid.Empty; return (Guid)ViewState["SourceListId"]; }
            set { ViewState["SourceListId"] = value; }
        }

        public Guid SourceListViewId
        {
            get { if (ViewState["SourceListViewId"] == null) return Guid.Empty; return (Guid)ViewState["SourceListViewId"]; }
            set { ViewState["SourceListViewId"] = value; }
        }

        public Guid SourceFolderId
        {
            get { if (ViewState["SourceFolderId"] == null) return Guid.Empty; return (Guid)ViewState["SourceFolderId"]; }
            set { ViewState["SourceFolderId"] = value; }
        }

        public string RedirectUrl
        {
            get { if (ViewState["RedirectUrl"] != null) return ViewState["RedirectUrl"].ToString(); return string.Empty; }
            set { ViewState["RedirectUrl"] = value; }
        }

        /// <summary>
        /// Unlike the properties above, this is a plain field, so it holds a value only for the
        /// request in which it is set; it is read once, when BindControlWithValues hands it to the
        /// tree.
        /// </summary>
        List<Guid> selectedItems;
        public List<Guid> SelectedItems
        {
            get { return selectedItems; }
            set { selectedItems = value; }
        }
        #endregion

        #region Data

        protected DropDownList ddlView;
        protected Button btnOk;

        protected Button btnCancel;
        protected Button btnOkCln;
        protected Button btnCancelCln;
        protected CheckBox cbKeepStructure;
        protected CheckBox cbKeepStructureCln;
        protected PriradorTree priradorTree;
        protected PlaceHolder phTreeContent;
        protected PlaceHolder phLicense1;

        /// <summary>
        /// True means the control runs inside a modal dialog, which changes how CloseDialog
        /// finishes the request; the value is stored under the ViewState key "IsWebPart", and an
        /// unset value reads as false.
        /// </summary>
        public bool IsDialogMode
        {
            get
            {
                if (ViewState["IsWebPart"] == null)
                    return false;
                else
                    return (bool)ViewState["IsWebPart"];
            }
            set
            {
                ViewState["IsWebPart"] = value;
            }
        }
        #endregion

        #region Page events

        /// <summary>
        /// Runs on every request from OnInit, since handler wiring is not kept between requests.
        /// Both download buttons share btnOk_Click and both cancel buttons share btnCancel_Click.
        /// Each keep-structure checkbox gets a client onclick that passes the other box's client id
        /// to CheckKeepStructure; only cbKeepStructure.Checked is read on the server, in ZipFolder,
        /// so the other box matters only through that script.
        /// </summary>
        private void AttachEvents()
        {
            ddlView.SelectedIndexChanged += new EventHandler(ddlView_SelectedIndexChanged);
            btnOk.Click += new EventHandler(btnOk_Click);
            btnOkCln.Click += new EventHandler(btnOk_Click);
            btnCancelCln.Click += new EventHandler(btnCancel_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            cbKeepStructure.Attributes.Add("onclick", string.Format("javascript:CheckKeepStructure(this,'{0}');", cbKeepStructureCln.ClientID));
            cbKeepStructureCln.Attributes.Add("onclick", string.Format("javascript:CheckKeepStructure(this,'{0}');", cbKeepStructure.ClientID));
        }
        /// <summary>
        /// Both copies of each button and each checkbox get the same resource strings.
        /// </summary>
        private void UpdateLocalization()
        {
           
            btnOk.Text = ResourceHelper.GetLocalizedString("Button_Download");
            btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            btnOkCln.Text = ResourceHelper.GetLocalizedString("Button_Download");
            btnCancelCln.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            cbKeepStructure.Text = ResourceHelper.GetLocalizedString("KeepStructure");
            cbKeepStructureCln.Text = ResourceHelper.GetLocalizedString("KeepStructure");
        }

        protected override void OnInit(EventArgs e)
        {
            AttachEvents();
            UpdateLocalization();
        }

        /// <summary>
        /// The license check gates everything: when RenderLicenseMessage returns false, the tree
        /// content is hidden and nothing is bound. Otherwise values are bound only on the first
        /// load, as tracked by IsDataBound.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Check License
            bool blnLicensed = LicensePartBase.RenderLicenseMessage(new LicensePartBase(), phLicense1, true);
            if (blnLicensed == false)
            {
                phTreeContent.Visible = false;
                return;
            }
            phTreeContent.Visible = true;

            if (!IsDataBound)
                BindControlWithValues();
        }

        #endregion

        #region Controls Event Handlers

        /// <summary>
        /// Points the tree at the chosen view and rebuilds it, passing false where the initial bind
        /// passes true; the tree-view entry has Guid.Empty as its value, so choosing it sets an
        /// empty view id.
        /// </summary>
        void ddlView_SelectedIndexChanged(object sender, EventArgs e)
        {
            priradorTree.SourceListViewId = new Guid(ddlView.SelectedValue);
            priradorTree.RebuildTree(false);
        }
        /// <summary>
        /// Any exception from DownloadSelected goes to the trace log rather than to the user, and
        /// CloseDialog runs whether or not the download succeeded.
        /// </summary>
        void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                DownloadSelected();
            }
            catch(Exception ex)
            {
                LogMessage(ex.ToString());
            }
            CloseDialog();
        }
        void btnCancel_Click(object sender, EventArgs e)
        {
            CloseDialog();
        }

        #endregion

        #region Methods

        /// <summary>
        /// In dialog mode the response is replaced by a script that closes the hosting modal
        /// dialog, and Response.End stops any further page output. Otherwise the browser is
        /// redirected to the URL-decoded RedirectUrl, or back to the current URL when none is set.
        /// </summary>
        private void CloseDialog()
        {
            if (IsDialogMode)
            {
                this.Page.Response.Clear();
                this.Page.Response.Write(@"<script type=""text/javascript"">window.frameElement.commonModalDialogClose(1, 1);</script>");
                this.Page.Response.End();
            }
            else
            {
                if (!string.IsNullOrEmpty(RedirectUrl))
                    Response.Redirect(HttpUtility.UrlDecode(RedirectUrl));
                else
                    Response.Redirect(Request.Url.ToString());
            }
        }

        /// <summary>
        /// Fills the view dropdown with a first tree-view entry whose value is the string form of
        /// Guid.Empty, then one entry per view that SharePointUtilities.GetPublicViews returns for
        /// the source list; the SPSite and SPWeb it opens are disposed by the using blocks.
        /// </summary>
        private void BindDropDownList()
        {
            ddlView.Items.Clear();
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            using (SPSite tempSite = new SPSite(this.SourceSiteUrl))
            {
                using (SPWeb tempWeb = tempSite.OpenWeb())
                {
                    SPList tempList = tempWeb.Lists[this.SourceListId];
                    foreach (SPView view in SharePointUtilities.GetPublicViews(tempList))
                    {
                        ddlView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
            }

            // An unset SourceListViewId gives the string of Guid.Empty, the same value as the
            // first entry, so an unset view maps to the tree-view entry.
            var defaultValue = SourceListViewId.ToString();
            SharePointUtilities.SelectListItem(ddlView, defaultValue, ValueMode.Value);
        }

        /// <summary>
        /// Get the current selected view
        /// </summary>
        private Guid CurrentView
        {
            // Every entry added by BindDropDownList holds a Guid string, so this parse succeeds;
            // Guid.Empty here means the tree view is selected.
            get { return new Guid(ddlView.SelectedValue); }
        }

        /// <summary>
        /// Writes to the SharePoint diagnostics trace under the category "FileDownloader" at
        /// Monitorable severity.
        /// </summary>
        private void LogMessage(string Message)
        {
            SPDiagnosticsService.Local.WriteTrace(123, new SPDiagnosticsCategory("FileDownloader",
                                                  TraceSeverity.Monitorable,
                                                  EventSeverity.Information),
                                                  TraceSeverity.Monitorable, Message);
        }

        

        /// <summary>
        /// Bind control with values from properties
        /// </summary>
        private void BindControlWithValues()
        {
            // The cancel buttons are shown only when RedirectUrl is set.
            this.btnCancel.Visible = !string.IsNullOrEmpty(this.RedirectUrl);
            this.btnCancelCln.Visible = btnCancel.Visible;

            this.BindDropDownList();

            // The dropdown is bound before this point; the tree now gets the same list, folder,
            // site, view and selection values and is built once, after which IsDataBound is set so
            // later postbacks skip this method.
            priradorTree.SourceListId = this.SourceListId;
            priradorTree.SourceFolderId = this.SourceFolderId;
            priradorTree.SourceSiteUrl = this.SourceSiteUrl;
            priradorTree.SourceListViewId = this.SourceListViewId;
            priradorTree.SelectedItems = this.SelectedItems;

            priradorTree.RebuildTree(true);

            IsDataBound = true;
        }

        /// <summary>
        /// Download selected items by user
        /// </summary>
        private void DownloadSelected()
        {
            // Response.Clear discards page output already buffered, so the zip bytes make up the
            // whole body; Response.End at the bottom then keeps the rest of the page lifecycle
            // from appending markup.
            Response.Clear();
            using (SPSite oSite = new SPSite(this.SourceSiteUrl))
            {
                using (SPWeb tempWeb = oSite.OpenWeb())
                {
                    SPList sourceList = tempWeb.Lists[SourceListId];
                    SPFolder sourceFolder = tempWeb.GetFolder(SourceFolderId);
                    Response.ContentType = "application/zip";

                    // The archive is named after the list title when the source folder's parent
                    // has an empty name, and otherwise after the source folder; for example, a
                    // folder named Reports gives Reports.zip.
                    string zipFileName = string.IsNullOrEmpty(sourceFolder.ParentFolder.Name) ? sourceList.Title : sourceFolder.Name;                        
                    zipFileName += ".zip";   

                    // When the browser reports as "IE", the name is URL-encoded, and because
                    // UrlEncode turns spaces into '+', those become %20: "Q1 Reports.zip" becomes
                    // "Q1%20Reports.zip".
                    if (Request.Browser.Browser == "IE")
                    {
                        zipFileName = Server.UrlEncode(zipFileName);
                        if (zipFileName != null)
                        {
                            zipFileName = zipFileName.Replace("+", "%20");
                        }
                    }

                    Response.AddHeader("Content-Disposition", "attachment; filename=\"" + zipFileName + "\";");

                    // When the temp folder is writable, the archive is built fully on disk, sent
                    // with ResponseFile and then deleted, with any delete failure ignored;
                    // otherwise it is compressed straight into the response output stream. Both
                    // paths use level 9, the highest SharpZipLib compression, and call Finish to
                    // write the archive's central directory before closing.
                    if (TempDownloadFile.CanWriteTempFolder())
                    {
                        LogMessage("LocalDiskFileTemporaryStorage.Supported() - true");
                        var file = TempDownloadFile.BuildTempFilePath(Guid.Empty);
                        using (var fs = File.Open(file, FileMode.Create))
                        {
                            using (ZipOutputStream s = new ZipOutputStream(fs))
                            {
                                s.SetLevel(9);
                                ZipFolder(sourceFolder, s);
                                s.Finish();
                                s.Close();
                            }
                        }
                        ResponseFile(file);
                        try { File.Delete(file); } catch { }
                    }
                    else
                    {
                        LogMessage("LocalDiskFileTemporaryStorage.Supported() - false");
                        using (ZipOutputStream s = new ZipOutputStream(Response.OutputStream))
                        {
                            s.SetLevel(9);
                            ZipFolder(sourceFolder, s);
                            s.Finish();
                            s.Close();
                        }
                    }
                }
            }
            Response.End();
        }

        private void ResponseFile(string file)
        {
            byte[] buffer = new byte[65536];
            using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Example: a 150,000-byte file goes out as reads of 65,536, 65,536 and 18,928
                // bytes, after which bytesLeft reaches zero.
                long bytesLeft = stream.Length;
                // Reads in 64 KB chunks and flushes each one; setting bytesLeft to -1 stops the loop as
                // soon as the client disconnects.
                while (bytesLeft > 0L)
                {
                    if (Response.IsClientConnected)
                    {
                        int count = stream.Read(buffer, 0, 65536);
                        Response.OutputStream.Write(buffer, 0, count);
                        Response.Flush();
                        bytesLeft -= count;
                    }
                    else
                    {
                        bytesLeft = -1L;
                    }
                }
            }
        }

        /// <summary>
        /// Add folder and look for child objects
        /// </summary>
        /// <param name="aFolderToAdd"></param>
        /// <param name="aZipOutputStream"></param>
        private void ZipFolder(SPFolder aFolderToAdd, ZipOutputStream aZipOutputStream)
        {
            // Each checked id from the tree is tried as a folder first; an id whose folder does
            // not exist is handled as a file id.
            foreach(Guid addedObjectId in priradorTree.GetCheckedItemIds())
            {
                SPFolder currentFolder = aFolderToAdd.ParentWeb.GetFolder(addedObjectId);
                if (currentFolder.Exists)
                {
                    RecursiveFolderAdd(currentFolder, aZipOutputStream);
                }
                else
                {
                    SPFile currentFile = aFolderToAdd.ParentWeb.GetFile(addedObjectId);

                    // Picks the base folder for entry paths. In the tree view, or with
                    // keep-structure checked, paths are relative to the source folder; otherwise
                    // they are relative to the file's own folder. With source /lib and file
                    // /lib/a/b.txt, this gives a/b.txt or just b.txt.
                    var foldeToStartProcessingFrom = (this.CurrentView.Equals(Guid.Empty) || this.cbKeepStructure.Checked) ? aFolderToAdd : currentFile.ParentFolder;

                    // A file with no list item, such as a list attachment, goes through
                    // RecursiveFileAddUnmanaged, which names entries after the owning item.
                    if (currentFile.Item != null)
                        RecursiveFileAdd(currentFile, foldeToStartProcessingFrom, aZipOutputStream);
                    else
                        RecursiveFileAddUnmanaged(currentFile, foldeToStartProcessingFrom, aZipOutputStream);
                }
            }
        }

        /// <summary>
        /// Recursively add to zip file subfolders and files in aFolderToAdd
        /// </summary>
        /// <param name="aFolderToAdd"></param>
        /// <param name="aZipOutputStream"></param>
        private void RecursiveFolderAdd(SPFolder aFolderToAdd, ZipOutputStream aZipOutputStream)
        {
            // Ends the request as soon as the client disconnects, so no more folders are read and
            // compressed.
            if (!Response.IsClientConnected)
            {
                Response.End();
            }
            //To start adding folders from the root folder
            SPFolder currentFolder = aFolderToAdd.ParentWeb.GetFolder(SourceFolderId);
            // Entry names are relative to SourceFolderId rather than to aFolderToAdd, and the
            // trailing slash marks a directory entry: with source /lib, folder /lib/a/c becomes
            // a/c/.
            string rootFolderPath = currentFolder.ServerRelativeUrl + "/";
            
            string foldername = aFolderToAdd.ServerRelativeUrl.Replace(rootFolderPath, "");
            foldername += "/";
            ZipEntry folder = new ZipEntry(foldername);
            folder.IsUnicodeText = true;
            folder.DateTime = DateTime.Now;
            aZipOutputStream.PutNextEntry(folder);

            //Recursive through sub folders
            foreach (SPFolder curFolder in aFolderToAdd.SubFolders)
            {
                // Exclude the picture preview folder _w & thumbnails folder _t
                if (!curFolder.Name.Equals("_w") && !curFolder.Name.Equals("_t"))
                {
                    RecursiveFolderAdd(curFolder, aZipOutputStream);
                }
            }

            // A folder in a document library contributes its files, with paths relative to the
            // source folder; any other list contributes the attachments of the items that the
            // query returns for this folder.
            if (!aFolderToAdd.ContainingDocumentLibrary.Equals(Guid.Empty))
            {
                foreach (SPFile curFile in aFolderToAdd.Files)
                {
                    RecursiveFileAdd(curFile, currentFolder, aZipOutputStream);
                }
            }
            else
            {
                SPQuery oquery = new SPQuery();
                oquery.Folder = aFolderToAdd;

                SPListItemCollection itemCol = currentFolder.ParentWeb.Lists[SourceListId]
                                                                        .GetItems(oquery);
                foreach (SPListItem currentItem in itemCol)
                {
                    foreach (string currentAttach in currentItem.Attachments)
                    {
                        // Each attachment file is addressed as the collection's UrlPrefix plus the
                        // attachment name.
                        SPFile tempFile = currentItem.ParentList.ParentWeb.GetFile(currentItem.Attachments.UrlPrefix + currentAttach);
                        RecursiveFileAddUnmanaged(tempFile, currentFolder, aZipOutputStream);
                    }
                }
            }
        }
        /// <summary>
        /// Writes one file as a zip entry named by its server-relative URL with aRelativeToFolder's
        /// URL and slash removed, copying content in 4 KB reads until Read returns 0; a null file
        /// adds nothing.
        /// </summary>
        private void RecursiveFileAdd(SPFile aFile, SPFolder aRelativeToFolder, ZipOutputStream aZipOutputStream)
        {
            if (!Response.IsClientConnected)
            {
                Response.End();
            }
            if (aFile != null)
            {
                // 4K buffer
                byte[] buffer1 = new byte[4096];
                // root relative url
                string rootFolderPath = aRelativeToFolder.ServerRelativeUrl + "/";
                string fileDirPath = aFile.ServerRelativeUrl.Replace(rootFolderPath, "");

                ZipEntry entry = new ZipEntry(fileDirPath);
                entry.Size = aFile.Length; // size of source file
                entry.DateTime = DateTime.Now;
                entry.IsUnicodeText = true;
                aZipOutputStream.PutNextEntry(entry);

                int count;
                using (Stream sourceStream = aFile.OpenBinaryStream())
                {
                    do
                    {
                        count = sourceStream.Read(buffer1, 0, buffer1.Length);
                        aZipOutputStream.Write(buffer1, 0, count);
                    }
                    while (count > 0);
                }
            }
        }
        /// <summary>
        /// Names entries after the list item that owns an attachment. The attachment's parent
        /// folder name must parse as an integer item id; if it does not, the file is skipped with
        /// no entry.
        /// </summary>
        private void RecursiveFileAddUnmanaged(SPFile aFile, SPFolder aRelativeToFolder, ZipOutputStream aZipOutputStream)
        {
            if (!Response.IsClientConnected)
            {
                Response.End();
            }
            if (aFile != null)
            {
                // 4K buffer
                byte[] buffer1 = new byte[4096];
                int id;
                if (!int.TryParse(aFile.ParentFolder.Name, out id))
                    return;

                SPListItem currentItem = aRelativeToFolder.ParentWeb.Lists[SourceListId].GetItemById(id);
                // A null title becomes empty, so item 5 with no title yields the folder name "
                // #5", and one titled "Task A" yields "Task A #5".
                var currentItemTitle = (currentItem.Title != null) ? currentItem.Title : string.Empty;

                currentItemTitle = string.Concat(currentItemTitle, " #", currentItem.ID);

                string rootFolderPath = string.Empty;
                 
                // When the base folder is the attachment's own folder, the entry is just Title
                // #ID/name. Otherwise the item URL loses the base folder URL and its last segment,
                // then gains the item folder and file name, and a leading slash is dropped: base
                // Lists/Tasks and item Lists/Tasks/Sub/x give Sub/Task A #5/doc.pdf.
                if (aRelativeToFolder.UniqueId == aFile.ParentFolder.UniqueId)
                {
                    rootFolderPath = currentItemTitle + "/" + aFile.Name;
                }
                else
                {
                    rootFolderPath = currentItem.Url.Replace(aRelativeToFolder.Url, "");
                    rootFolderPath = rootFolderPath.Remove(rootFolderPath.LastIndexOf('/')) + "/" + currentItemTitle + "/" + aFile.Name;
                    if (rootFolderPath.StartsWith("/"))
                    {
                        rootFolderPath = rootFolderPath.Substring(1);
                    }
                }

                ZipEntry entry = new ZipEntry(rootFolderPath);
                entry.Size = aFile.Length; // size of source file
                entry.DateTime = DateTime.Now;
                entry.IsUnicodeText = true;
                aZipOutputStream.PutNextEntry(entry);

                int count;

                using (Stream sourceStream = aFile.OpenBinaryStream())
                {
                    do
                    {
                        count = sourceStream.Read(buffer1, 0, buffer1.Length);
                        aZipOutputStream.Write(buffer1, 0, count);
                    }
                    while (count > 0);
                }
            }
        }
        #endregion

        /// <summary>
        /// Registers a script once per page under the key "submKey" that sets
        /// _spSuppressFormOnSubmitWrapper on body load, which switches off SharePoint's form
        /// onsubmit wrapper for this page.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            System.Web.UI.ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "submKey", @"_spBodyOnLoadFunctionNames.push('supressSubmitWraper');
                function supressSubmitWraper(){ _spSuppressFormOnSubmitWrapper = true;}", true);
        }
    }
}
