/*
 * Extracts zip archives stored in a SharePoint list into that same list and then shows the outcome
 * on this page. The page reads the list ID, a comma-separated list of item IDs and a Source URL
 * from the request, and the target subfolder comes from the RootFolder parameter inside Source.
 * Clicking Extract runs inside a long operation that opens each selected archive with DotNetZip,
 * writes every file entry into the matching folder path and collects per-entry failures. The
 * outcome is saved through ListStore under a numeric ID, and the browser is sent back here with
 * ResId, where OnLoad shows the saved message once and deletes it. Cancel either closes the modal
 * dialog or returns to Source when that URL points to this host.
 */
using Ionic.Zip;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Security.Permissions;
using System.IO;
using System.Web;


namespace Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility
{
    /// <summary>
    /// Prirador Extractor Page
    /// </summary>
    public class PriradorUnzipPage : BaseLicPage
    {
        /// <summary>
        /// Controls declared in the page markup. A failed license check hides the message, options
        /// and button panels together. A finished extraction hides the options and the Extract
        /// button and relabels Cancel as a go-back button.
        /// </summary>
        protected Panel pnTop;
        protected Panel pnMessage;
        protected Label lbMessage;
        protected Panel pnOptions;
        protected CheckBox cbOverwriteFiles;
        protected CheckBox cbRemoveArchiveAfterExtracting;
        protected CheckBox cbKeepOriginalCMTime;
        protected Literal ltPassword;
        protected TextBox tbPassword;
        protected Panel pnButtons;
        protected Button btnExtract;
        protected Button btnCancel;

        /// <summary>
        /// List Id
        /// </summary>
        private Guid ListID
        {
            // Parsed from the listId value on every access. Guid.Empty means no list was given,
            // and a value that is not a GUID makes the Guid constructor throw FormatException.
            get
            {
                if (!string.IsNullOrEmpty(Request["listId"]))
                {
                    return new Guid(Request["listId"]);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Item Id
        /// </summary>
        private int[] ItemIDs
        {
            // Rebuilt from the itemId value on every access, so each use inside the extraction
            // loop parses the string again.
            get
            {
                if (!string.IsNullOrEmpty(Request["itemId"]))
                {
                    // Empty pieces are dropped, so "3,,7," yields [3, 7]; a piece that is not an
                    // integer makes int.Parse throw.
                    string[] itemIdArray = Request["itemId"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int[] result = new int[itemIdArray.Length];
                    for (int i = 0; i < itemIdArray.Length; i++)
                    {
                        result[i] = int.Parse(itemIdArray[i]);
                    }

                    return result;
                }
                // Null when itemId is absent or empty.
                return null;
            }
        }

        /// <summary>
        /// Source URL
        /// </summary>
        private string Source
        {
            get
            {
                // Request[...] searches the query string, form, cookies and server variables, and
                // an empty value is treated like a missing one.
                if (!string.IsNullOrEmpty(Request["Source"]))
                {
                    return Request["Source"];
                }
                return null;
            }
        }

        /// <summary>
        /// Is this request comes from ModalDialog?
        /// </summary>
        public bool IsDlg
        {
            get
            {
                // A plain substring test on the raw, undecoded URL, so any occurrence of IsDlg=1
                // counts, whatever parameter it sits in.
                return Request.RawUrl.Contains("IsDlg=1");
            }
        }

        /// <summary>
        /// Root folder to unpack
        /// </summary>
        private string RootFolder
        {
            get
            {
                // Null when Source is absent or has no RootFolder parameter; otherwise the decoded
                // folder path.
                string rootFolder = null;
                if (Source != null)
                {
                    // Source was already decoded once when read from the request, and decoding
                    // again turns an embedded %2F into /. Example:
                    // "/Docs/Forms/AllItems.aspx?RootFolder=%2FDocs%2FSub&View=1" becomes
                    // "...RootFolder=/Docs/Sub&View=1".
                    string decode = System.Web.HttpUtility.UrlDecode(Source);
                    if (decode.IndexOf("RootFolder=") >= 0)
                    {
                        // Keeps everything from the parameter name onward and then cuts at the
                        // next &, giving "RootFolder=/Docs/Sub" in the example.
                        rootFolder = decode.Substring(decode.IndexOf("RootFolder="));
                        if (rootFolder.IndexOf("&") > 0)
                        {
                            rootFolder = rootFolder.Substring(0, rootFolder.IndexOf("&"));
                        }
                        // Eleven is the length of "RootFolder=", so stripping it leaves
                        // "/Docs/Sub". An empty value leaves the bare "RootFolder=" text in place.
                        if (rootFolder.Length > 11)
                        {
                            rootFolder = rootFolder.Substring(11);
                        }
                    }
                    else
                    {
                        return null;
                    }
                }

                return rootFolder;
            }
        }

        /// <summary>
        /// Result ID
        /// </summary>
        private int ResultId
        {
            get
            {
                // ResId is set only by the redirect built at the end of btnExtract_Click. -1 marks
                // a fresh request, and a non-numeric value makes int.Parse throw.
                if (!string.IsNullOrEmpty(Request["ResId"]))
                {
                    return int.Parse(Request["ResId"]);
                }
                return (-1);
            }
        }

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // Sites in UIVersion 3 get simple.master, and this has to happen in PreInit because
            // ASP.NET accepts a master page change only at that stage.
            if (SPContext.Current.Web.UIVersion == 3)
            {
                this.MasterPageFile = "~/_layouts/simple.master";
            }
        }

        /// <summary>
        /// Page Load event handler
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnLoad(EventArgs e)
        {
            //Set culture
            string langStr = "1033.English";
            // Localization is fixed to the English resource set before base.OnLoad and before
            // every later GetCurrentResource call.
            ZipUtilityHelper.SetCurrentLocalization(langStr);
            base.OnLoad(e);
            // When the license check fails, the message, options and button panels are hidden and
            // the rest of loading is skipped.
            if (!ZipUtilityHelper.CheckLicense(this, true))
            {
                pnMessage.Visible = pnButtons.Visible = pnOptions.Visible = false;
                return;
            }
            // Saved options are loaded only on the first GET of a fresh request. On a postback the
            // checkboxes keep their posted state.
            if (!IsPostBack)
            {
                if (ResultId < 0)
                {
                    LoadParameters();
                }
            }
            // Result view: after an extraction the page is reopened with ResId, shows the stored
            // message and deletes the stored record. A reload therefore finds no record and sets
            // no message.
            if (ResultId > 0 && !this.IsPostBack)
            {
                pnOptions.Visible = false;
                btnExtract.Visible = false;

                btnCancel.Text = ZipUtilityHelper.GetCurrentResource("GoBack");

                UnpackingResult res = ListStore.LoadResult(SPContext.Current.Web.ID, ResultId);
                if (res != null)
                {
                    if (res.Success)
                    {
                        lbMessage.ForeColor = System.Drawing.Color.Green;
                    }
                    else
                    {
                        lbMessage.ForeColor = System.Drawing.Color.Red;
                    }
                    lbMessage.Visible = true;
                    ZipUtilityHelper.SetCurrentLocalization(langStr);
                    // The stored message was built as HTML when saved, with entry errors already
                    // encoded and joined by <br/>, so it is assigned unchanged.
                    lbMessage.Text = res.Message;
                    ListStore.DeleteResult(SPContext.Current.Web.ID, ResultId);
                }
            }
            else
            {
                // Every other request, including postbacks and a ResId of 0, gets localized
                // control texts; the result view skips this and relabels only Cancel.
                SetCulture();
            }
        }

        /// <summary>
        /// Load saved parameters for this user
        /// </summary>
        private void LoadParameters()
        {
            // Options are read from the root web of the current site, keyed by the current web ID
            // and by the list ID, or by an empty string when no list was given. The SPSite and
            // SPWeb opened here are disposed by the using blocks.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Site.RootWeb.ID))
                {
                    UnzipOptions options = ListStore.LoadOptions(web, SPContext.Current.Web.ID.ToString(), (ListID != Guid.Empty) ? ListID.ToString() : string.Empty);
                    // With no saved options, the checkboxes keep their markup defaults.
                    if (options != null)
                    {
                        this.cbKeepOriginalCMTime.Checked = options.KeepOriginalCmTime;
                        this.cbOverwriteFiles.Checked = options.OverwriteFiles;
                        this.cbRemoveArchiveAfterExtracting.Checked = options.RemoveArchive;
                    }
                }
            }
        }

        /// <summary>
        /// On Init handler
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached in OnInit so they exist before postback events are raised
            // later in the page cycle.
            btnExtract.Click += new EventHandler(btnExtract_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            // UIVersion 4 pages get the corev4.css stylesheet from the web's 1033 layouts folder,
            // added to the server-side head, so the markup needs a head element marked
            // runat="server".
            if (SPContext.Current.Web.UIVersion == 4)
            {
                HtmlLink link = new HtmlLink();
                link.Attributes.Add("type", "text/css");
                link.Attributes.Add("rel", "stylesheet");
                link.Attributes.Add("href", SPContext.Current.Web.Url + @"/_layouts/1033/styles/corev4.css");
                Header.Controls.Add(link);
            }
        }

        /// <summary>
        /// Cancel handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        void btnCancel_Click(object sender, EventArgs e)
        {
            // Inside a modal dialog, the response is replaced by a script that commits and closes
            // the popup, and Response.End stops the rest of the page.
            if (IsDlg)
            {
                Context.Response.Write("<script type='text/javascript'>window.frameElement.commitPopup();</script>");
                Context.Response.Flush();
                Context.Response.End();
            }
            else if (Source != null && IsLocalRedirect(Source))
            {
                // Outside a dialog, the browser returns to Source only when IsLocalRedirect
                // accepts it; otherwise the click just re-renders this page.
                Response.Redirect(Source, true);
            }
        }

        /// <summary>
        /// Check that a return URL points to this server
        /// </summary>
        /// <param name="url">URL to check</param>
        /// <returns>Whether the URL is relative or on the current host</returns>
        private bool IsLocalRedirect(string url)
        {
            // Whitespace is trimmed first so a leading space cannot hide one of the prefixes
            // tested next.
            string value = url.Trim();
            // Browsers treat //host and its backslash variants as links to another host, so these
            // forms are rejected before any parsing.
            if (value.StartsWith("//", StringComparison.Ordinal) || value.StartsWith("/\\", StringComparison.Ordinal) || value.StartsWith("\\", StringComparison.Ordinal))
            {
                return false;
            }
            Uri uri;
            if (Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
            }
            // Anything else is accepted when it forms a valid relative URI, such as
            // /sites/docs/Forms/AllItems.aspx.
            return Uri.TryCreate(value, UriKind.Relative, out uri);
        }

        /// <summary>
        /// Extract button handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        void btnExtract_Click(object sender, EventArgs e)
        {
            // Default target for the long operation's final redirect; it is replaced below by a
            // URL that carries the saved result ID.
            string retUrl = string.Format("{0}/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx", SPContext.Current.Web.Url);
            // SPLongOperation shows the wait page from Begin until End redirects. The user sees
            // the outcome only after that redirect, loaded from the stored result, not from the
            // control changes made below.
            using (SPLongOperation oper = new SPLongOperation(this))
            {
                oper.LeadingHTML = ZipUtilityHelper.GetCurrentResource("WaitMessage");
                oper.Begin();

                // A separate SPSite and SPWeb are opened for the current web and disposed when
                // done, so the settings changed below apply only to these objects.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        // Allows the file, folder and item writes in this POST; the finally block
                        // switches it off again on every path.
                        web.AllowUnsafeUpdates = true;
                        // Created up front and never null, so it is always saved below, whatever
                        // path the try block takes.
                        UnpackingResult result = new UnpackingResult();
                        try
                        {
                            // Any exception not caught per entry, such as an itemId value that
                            // fails to parse, lands in the outer catch and marks the whole run as
                            // failed.
                            SPList list = web.Lists[ListID];
                            if (list != null)
                            {
                                // Without a RootFolder in Source, files go to the list's root
                                // folder. Otherwise RootFolder, e.g. "/Docs/Sub", is looked up
                                // among the root folder's subfolders.
                                SPFolder destinationFolder = (RootFolder == null ? list.RootFolder : list.RootFolder.SubFolders[RootFolder]);
                                bool overwrite = cbOverwriteFiles.Checked;
                                List<string> exceptions = new List<string>();
                                // isError is declared once for all archives. After the first
                                // failed entry it stays true, so no later archive is deleted and
                                // the final message is the partial one.
                                bool isError = false;
                                // Items are processed in the order given in itemId, and an ID
                                // listed twice is processed twice.
                                for (var i = 0; i < ItemIDs.Length; i++)
                                {
                                    SPListItem item = list.GetItemById(ItemIDs[i]);
                                    // Items without a file are not opened, but they still reach
                                    // the delete step below.
                                    if (item != null && item.File != null)
                                    {
                                        // A file whose name does not end in zip, compared without
                                        // regard to case so Backup.ZIP passes, skips the rest of
                                        // this iteration and is therefore never deleted.
                                        if (!item.File.Name.EndsWith("zip", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            continue;
                                        }

                                        // The archive is read from the file's binary stream and
                                        // disposed after all its entries are handled.
                                        using (ZipFile zip = ZipFile.Read(item.File.OpenBinaryStream()))
                                        {
                                            foreach (ZipEntry entry in zip)
                                            {
                                                // The same typed password is applied to every entry.
                                                // With an empty box no password is set, and an
                                                // encrypted entry then fails with
                                                // BadPasswordException.
                                                if (!String.IsNullOrEmpty(tbPassword.Text))
                                                {
                                                    entry.Password = tbPassword.Text;
                                                }

                                                // Each entry is extracted completely into memory
                                                // before upload, so a single entry must fit in
                                                // memory.
                                                using (MemoryStream stream = new MemoryStream())
                                                {
                                                    try
                                                    {
                                                        //Extract to a memory stream
                                                        entry.Extract(stream);
                                                        // Directory entries are extracted like files but
                                                        // skipped afterwards. Folders are created only from
                                                        // the paths of the files they contain, so an empty
                                                        // directory in the archive produces no folder.
                                                        if (entry.IsDirectory)
                                                        {
                                                            continue;
                                                        }
                                                        // Rewinds the stream that Extract wrote, so
                                                        // Files.Add uploads from the first byte.
                                                        stream.Position = 0;
                                                        SPFolder folder = destinationFolder;
                                                        List<string> folders = null;
                                                        string filename = null;
                                                        //Check if archive contains folders struct
                                                        if (entry.FileName.Contains(@"/"))
                                                        {
                                                            // Zip entry names use / as separator, so
                                                            // "docs/img/a.png" splits into [docs, img, a.png].
                                                            folders = entry.FileName.Split(new char[] { '/' }).ToList();
                                                        }
                                                        if (folders != null)
                                                        {
                                                            // The last segment is the file name and the rest are
                                                            // folders; in the example, a.png goes under docs and
                                                            // then img.
                                                            filename = folders[(folders.Count - 1)];
                                                            folders.RemoveAt(folders.Count - 1);
                                                            folder = destinationFolder;
                                                            // Each segment is found or created under the
                                                            // previous one by AddFolders, and a creation failure
                                                            // throws into the per-entry catch.
                                                            foreach (string str in folders)
                                                            {
                                                                //Check if target folder exist create new if not
                                                                folder = AddFolders(folder, str);
                                                            }

                                                            // A null folder means a path segment could not be
                                                            // found.
                                                            if (folder != null)
                                                            {
                                                                //Placeholder to check out file if need
                                                                bool isCheckedOut = false;
                                                                // Any existing file is looked up so a forced
                                                                // check-out can be taken before overwriting it; a
                                                                // lookup failure just leaves it null.
                                                                SPFile fileToCheckOut = null;
                                                                try
                                                                {
                                                                    fileToCheckOut = folder.Files[filename];
                                                                }
                                                                catch { }
                                                                try
                                                                {
                                                                    if (fileToCheckOut != null && fileToCheckOut.Exists)
                                                                    {
                                                                        // CheckedOut checks the file out when the list
                                                                        // forces check-out. It throws SPException when
                                                                        // another user holds the file, and that is reported
                                                                        // as an entry error.
                                                                        isCheckedOut = CheckedOut(fileToCheckOut);
                                                                    }
                                                                    // Files.Add uploads the stream. With overwrite off,
                                                                    // an existing name makes SharePoint throw, and the
                                                                    // entry is reported through the per-entry catch.
                                                                    SPFile fl = folder.Files.Add(filename, stream, overwrite);
                                                                    // Archive times replace Created and Modified only
                                                                    // when the option is on and the entry carries a
                                                                    // value other than DateTime.MinValue.
                                                                    if (this.cbKeepOriginalCMTime.Checked)
                                                                    {
                                                                        if (fl.Item != null)
                                                                        {
                                                                            if (entry.CreationTime != DateTime.MinValue)
                                                                            {
                                                                                fl.Item[SPBuiltInFieldId.Created] = entry.CreationTime;
                                                                            }
                                                                            if (entry.LastModified != DateTime.MinValue)
                                                                            {
                                                                                fl.Item[SPBuiltInFieldId.Modified] = entry.LastModified;
                                                                            }
                                                                        }
                                                                    }
                                                                    // A checked-out item is saved with Update and then
                                                                    // checked in with an empty comment. Otherwise
                                                                    // UpdateOverwriteVersion saves the fields without
                                                                    // adding a version.
                                                                    if (IsSharePointListItemCheckedOut(fl.Item))
                                                                    {
                                                                        fl.Item.Update();
                                                                        fl.Item.File.CheckIn("");
                                                                    }
                                                                    else
                                                                    {
                                                                        fl.Item.UpdateOverwriteVersion();
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    //Exception happened - we need to roll back the process if file was already checked out
                                                                    if (isCheckedOut)
                                                                    {
                                                                        // Only a check-out taken by CheckedOut is undone,
                                                                        // and then the exception is rethrown to the
                                                                        // per-entry catch.
                                                                        fileToCheckOut.UndoCheckOut();
                                                                    }
                                                                    throw ex;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Entries without a / go straight into the
                                                            // destination folder, with the entry name as the
                                                            // file name and the same check-out, time and save
                                                            // steps as the folder branch above.
                                                            bool isCheckedOut = false;
                                                            SPFile fileToCheckOut = null;
                                                            try
                                                            {
                                                                fileToCheckOut = destinationFolder.Files[entry.FileName];
                                                            }
                                                            catch { }
                                                            try
                                                            {
                                                                if (fileToCheckOut != null && fileToCheckOut.Exists)
                                                                {
                                                                    isCheckedOut = CheckedOut(fileToCheckOut);
                                                                }
                                                                SPFile fl = destinationFolder.Files.Add(entry.FileName, stream, overwrite);
                                                                if (this.cbKeepOriginalCMTime.Checked)
                                                                {
                                                                    if (fl.Item != null)
                                                                    {
                                                                        if (entry.CreationTime != DateTime.MinValue)
                                                                        {
                                                                            fl.Item[SPBuiltInFieldId.Created] = entry.CreationTime;
                                                                        }
                                                                        if (entry.LastModified != DateTime.MinValue)
                                                                        {
                                                                            fl.Item[SPBuiltInFieldId.Modified] = entry.LastModified;
                                                                        }
                                                                    }
                                                                }
                                                                if (IsSharePointListItemCheckedOut(fl.Item))
                                                                {
                                                                    fl.Item.Update();
                                                                    fl.Item.File.CheckIn("");
                                                                }
                                                                else
                                                                {
                                                                    fl.Item.UpdateOverwriteVersion();
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                if (isCheckedOut)
                                                                {
                                                                    fileToCheckOut.UndoCheckOut();
                                                                }
                                                                throw ex;
                                                            }
                                                        }
                                                        // The destination folder is updated after each
                                                        // entry, including entries written into subfolders.
                                                        destinationFolder.Update();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Entry failures are sorted. SharePoint errors keep
                                                        // their HTML-encoded text and a wrong password gets
                                                        // the localized PasswordException message, and both
                                                        // are shown to the user. Anything else is only
                                                        // written to the trace log.
                                                        if (ex is SPException)
                                                        {
                                                            exceptions.Add(HttpUtility.HtmlEncode(ex.Message));
                                                        }
                                                        else if (ex is BadPasswordException)
                                                        {
                                                            exceptions.Add(ZipUtilityHelper.GetCurrentResource("PasswordException"));
                                                        }
                                                        else
                                                        {
                                                            TraceLogger.WriteLog(ex.ToString());
                                                        }
                                                        // Every failed entry marks the run as partial,
                                                        // whatever kind of failure it was.
                                                        isError = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // The archive item is deleted only when removal is chosen and
                                    // no entry of this archive or of any earlier one has failed.
                                    if (cbRemoveArchiveAfterExtracting.Checked && !isError)
                                    {
                                        list.Items.DeleteItemById(ItemIDs[i]);
                                        list.Update();
                                    }
                                }
                                // These control changes describe the finished state. The saved
                                // result below carries the same message to the page shown after
                                // the redirect.
                                pnOptions.Visible = false;
                                btnCancel.Text = ZipUtilityHelper.GetCurrentResource("GoBack");
                                btnExtract.Visible = false;
                                lbMessage.Visible = true;
                                lbMessage.ForeColor = System.Drawing.Color.Green;
                                // Both outcomes count as Success, so the message is green on the
                                // result view. They differ only in the resource string,
                                // SuccessUnpacking or PartialUnpacking, whose {0} receives the
                                // HandledExceptions caption followed by the collected errors
                                // joined by <br/>.
                                if (!isError)
                                {
                                    lbMessage.Text = string.Format(ZipUtilityHelper.GetCurrentResource("SuccessUnpacking"), (exceptions.Count > 0) ? (ZipUtilityHelper.GetCurrentResource("HandledExceptions") + string.Join("<br/>", exceptions.ToArray())) : "");
                                    result.Message = string.Format(ZipUtilityHelper.GetCurrentResource("SuccessUnpacking"), (exceptions.Count > 0) ? (ZipUtilityHelper.GetCurrentResource("HandledExceptions") + string.Join("<br/>", exceptions.ToArray())) : "");
                                    result.Success = true;
                                    result.RetUrl = Source;
                                }
                                else
                                {
                                    // A partial run whose only failures were logged, with none
                                    // collected, passes an empty string into {0}.
                                    lbMessage.Text = string.Format(ZipUtilityHelper.GetCurrentResource("PartialUnpacking"), (exceptions.Count > 0) ? (ZipUtilityHelper.GetCurrentResource("HandledExceptions") + string.Join("<br/>", exceptions.ToArray())) : "");
                                    result.Message = string.Format(ZipUtilityHelper.GetCurrentResource("PartialUnpacking"), (exceptions.Count > 0) ? (ZipUtilityHelper.GetCurrentResource("HandledExceptions") + string.Join("<br/>", exceptions.ToArray())) : "");
                                    result.Success = true;
                                    result.RetUrl = Source;
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Failures outside the per-entry handling mark the run as
                            // unsuccessful, and only this path shows red on the result view.
                            lbMessage.Visible = true;
                            lbMessage.ForeColor = System.Drawing.Color.Red;
                            // The error's message follows the errors caption, as entry errors do;
                            // the full exception text is logged below.
                            lbMessage.Text = ZipUtilityHelper.GetCurrentResource("HandledExceptions") + HttpUtility.HtmlEncode(ex.Message);
                            result.Message = ZipUtilityHelper.GetCurrentResource("HandledExceptions") + HttpUtility.HtmlEncode(ex.Message);
                            result.Success = false;
                            result.RetUrl = Source;
                            btnExtract.Visible = false;
                            TraceLogger.WriteLog(ex.ToString());
                            pnOptions.Visible = false;
                            btnCancel.Text = ZipUtilityHelper.GetCurrentResource("GoBack");
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                        // Always true here. The result is stored under the current web's ID, the
                        // returned ID goes into ResId, and Source is URL-encoded so its own query
                        // string survives as a single parameter.
                        if (result != null)
                        {
                            int resultId = ListStore.SaveResult(SPContext.Current.Web.ID, result);
                            retUrl = String.Format("{0}/_layouts/PriradorZipUtility/PriradorUnzipPage.aspx?ResId={1}&Source={2}",
                                SPContext.Current.Web.Url, resultId.ToString(), HttpUtility.UrlEncode(Source));
                        }
                    }
                }
                // End redirects the browser to retUrl, where OnLoad displays and deletes the saved
                // result; an exception from End is logged rather than shown.
                try
                {
                    oper.End(retUrl);
                }
                catch (Exception eex)
                {
                    TraceLogger.WriteLog(eex.ToString());
                }
            }
        }

        /// <summary>
        /// Check out the file if the list forces check-out; fails if it is checked out by another user
        /// </summary>
        /// <param name="file">File to check</param>
        /// <returns>Whether the file was checked out here</returns>
        private static bool CheckedOut(SPFile file)
        {
            // Takes a check-out only when nobody holds one and the parent list has ForceCheckout
            // set. The list is found through the file's parent folder.
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            bool checkIn = false;
            SPList list = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
            SPUser checkedOutByUser = file.CheckedOutByUser;
            if (checkedOutByUser == null)
            {
                if (list.ForceCheckout)
                {
                    file.CheckOut();
                    checkIn = true;
                }
            }
            else if (checkedOutByUser.ID != list.ParentWeb.CurrentUser.ID)
            {
                // A check-out held by another user stops the upload of this entry. One held by the
                // current user is left as it is and returns false, so it is not undone if the
                // upload fails.
                throw new SPException("File Already Checked Out By Other User");
            }

            // True means this method took the check-out, which the caller undoes if the upload
            // fails.
            return checkIn;
        }

        /// <summary>
        /// Check if Item is checked out by user
        /// </summary>
        /// <param name="item">Item to check</param>
        /// <returns>If item is checked out</returns>
        private static bool IsSharePointListItemCheckedOut(SPItem item)
        {
            // An item counts as checked out when its CheckoutUser field is non-empty.
            return !string.IsNullOrEmpty(SharePointListItemCheckedOutUser(item));
        }

        /// <summary>
        /// Get the User, who has checked out a file
        /// </summary>
        /// <param name="item">Item to check</param>
        /// <returns>Checked out file user</returns>
        private static string SharePointListItemCheckedOutUser(SPItem item)
        {
            // Only list items in document libraries have their CheckoutUser field read; any other
            // item, or null, yields null.
            if (item as SPListItem != null)
            {
                if (((SPListItem)item).ParentList.BaseType == SPBaseType.DocumentLibrary)
                {
                    return (string)item["CheckoutUser"];
                }
            }
            return null;
        }

        /// <summary>
        /// Try to get an existing folder,create new one if it's not found
        /// </summary>
        /// <param name="destParentFolder">Parent folder</param>
        /// <param name="folderName">Folder to search</param>
        /// <returns>Folder</returns>
        private SPFolder AddFolders(SPFolder destParentFolder, string folderName)
        {
            // Returns null only when the parent folder or its subfolder collection is null, and
            // the caller then skips the entry.
            SPFolder folder = null;
            if (destParentFolder != null && destParentFolder.SubFolders != null)
            {
                try
                {
                    // A failed lookup falls through to the catch, which creates the folder. For
                    // example, img under docs is created by the first entry that needs it and
                    // found by the later ones.
                    folder = destParentFolder.SubFolders[folderName];
                }
                catch
                {
                    try
                    {
                        //if folder isn't found - create new one and update parent folder
                        folder = destParentFolder.SubFolders.Add(folderName);

                        destParentFolder.Update();
                    }
                    catch
                    {
                        // A creation failure, for example an invalid name, is rethrown so the
                        // entry is reported and the archive kept.
                        folder = null;
                        throw;
                    }
                }
            }
            return folder;
        }

        /// <summary>
        /// Only defers to the base implementation.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        /// <summary>
        /// Set UI culture
        /// </summary>
        private void SetCulture()
        {
            // Labels every option and button from the resources of the localization chosen in
            // OnLoad; resource keys are passed exactly as written.
            cbOverwriteFiles.Text = ZipUtilityHelper.GetCurrentResource("OverwriteFiles");
            cbRemoveArchiveAfterExtracting.Text = ZipUtilityHelper.GetCurrentResource("DeleteArchive");
            this.cbKeepOriginalCMTime.Text = ZipUtilityHelper.GetCurrentResource("KeepOriginalCreatedTime");
            btnExtract.Text = ZipUtilityHelper.GetCurrentResource("Exctract");
            btnCancel.Text = ZipUtilityHelper.GetCurrentResource("Cancel");
            ltPassword.Text = ZipUtilityHelper.GetCurrentResource("Password");
        }
    }


}
